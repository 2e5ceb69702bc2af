/*
 * A WPF border that shows one variable's value in the editor and passes its mouse activity to the
 * shared ListManager singleton. Entering records the pointer position, moving away from that entry
 * point reports a non-click MouseUp, and a release after a press on this element reports a click
 * MouseUp. Leaving clears the position and notifies ListManager. A double-click runs Go To
 * Definition on the payload's identifier. Every handler does nothing once
 * IxreLixPackage.exception_encountered is set, and passes any exception to ShowExceptionMsg.
 */
using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using EnvDTE;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Formatting;


namespace IxreLix
{
    /// <summary>
    /// Clickable box that shows a variable's value in the editor
    /// </summary>
    internal class IxreLixUIElement : Border
    {
        #region other_data
        /// <summary>
        /// Must be assigned before the user can double-click, because the down handler reads its
        /// identifier.
        /// </summary>
        public ValueTagPayload _payload;
        private bool _isStale = false;
        /// <summary>
        /// Set on a press over this element and cleared on every release, so a release counts as a
        /// click only when the press also began here.
        /// </summary>
        private bool _leftButtonPressed = false;
        #endregion
        /// <summary>
        /// Holds the position where the pointer entered, and is null while the pointer is outside.
        /// Moves are compared with this entry point, not with the previous move.
        /// </summary>
        private Nullable<System.Windows.Point> _lastMousePosn;

        public IxreLixUIElement()
        {
            MouseEnter += new MouseEventHandler(this_MouseEnter);
            MouseLeave += new MouseEventHandler(this_MouseLeave);
            MouseMove += new MouseEventHandler(this_MouseMove);
            MouseLeftButtonDown += new MouseButtonEventHandler(this_MouseLeftButtonDown);
            MouseLeftButtonUp += new MouseButtonEventHandler(this_MouseLeftButtonUp);
        }
        void this_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (IxreLixPackage.exception_encountered)
                return;
            try
            {
                if (_leftButtonPressed)
                    if (_lastMousePosn != null)
                    {
                        // Reached only when the press began here and the pointer has not left
                        // since.
                        ListManager.Instance.MouseUp(this, true);
                    }
                _leftButtonPressed = false;
            }
            catch (Exception ex)
            {
                IxreLixPackage.ShowExceptionMsg(ex);
            }
        }
        void this_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (IxreLixPackage.exception_encountered)
                return;
            try
            {
                _leftButtonPressed = true;

                // Check for double-click - if so then move to the variable's declaration:
                if (e.ClickCount == 2)
                {
                    Helpers.GetDte().ExecuteCommand("Edit.GoToDefinition", _payload._identifier);
                }
            }
            catch (Exception ex)
            {
                IxreLixPackage.ShowExceptionMsg(ex);
            }
        }
        void this_MouseEnter(object sender, MouseEventArgs e)
        {
            if (IxreLixPackage.exception_encountered)
                return;
            try
            {
                _lastMousePosn = new Nullable<System.Windows.Point>(e.GetPosition(this));
            }
            catch (Exception ex)
            {
                IxreLixPackage.ShowExceptionMsg(ex);
            }
        }
        void this_MouseMove(object sender, MouseEventArgs e)
        {
            if (IxreLixPackage.exception_encountered)
                return;
            try
            {
                // Pointer moves are ignored until the first file has been restored.
                if (FileTabManager.first_file_has_been_restored)
                {
                    // Only react if the position has changed:
                    if (_lastMousePosn != null)
                    {
                        Point curMousePos = e.GetPosition(this);
                        // Because the stored position is never updated here, every move event away
                        // from the entry point reports again. For example, entering at (3,4) and
                        // moving to (5,4) calls MouseUp, and moving back to (3,4) does not.
                        if (curMousePos != _lastMousePosn)
                            ListManager.Instance.MouseUp(this, false);
                    }
                }
            }
            catch (Exception ex)
            {
                IxreLixPackage.ShowExceptionMsg(ex);
            }
        }
        void this_MouseLeave(object sender, MouseEventArgs e)
        {
            if (IxreLixPackage.exception_encountered)
                return;
            try
            {
                // With this null, a later release no longer reports a click.
                _lastMousePosn = null;
                ListManager.Instance.MouseLeave(this);
            }
            catch (Exception ex)
            {
                IxreLixPackage.ShowExceptionMsg(ex);
            }
        }
        /// <summary>
        /// Switch the colours between the stale and the current look
        /// </summary>
        /// <param name="isStale"></param>
        internal void SetStale(bool isStale)
        {
            // Because _isStale starts false, calling SetStale(false) on a new element changes
            // nothing. Only a real change of state swaps the brushes.
            if (isStale != _isStale)
            {
                Background = isStale ? PackageUtils.ColdBackground : PackageUtils.WarmBackground;
                BorderBrush = isStale ? PackageUtils.ColdBorder : PackageUtils.WarmBorder;
                (this.Child as TextBlock).Foreground = isStale ? PackageUtils.ColdForeground : PackageUtils.WarmForeground;
                _isStale = isStale;
            }
        }
    }
}
