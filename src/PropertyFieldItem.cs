/*
 * Holds a value, a field value and a type name; the constructor replaces the empty-string
 * defaults, possibly with null.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Debugger.Interop;

namespace IxreLix {
  internal class PropertyFieldItem  {
    public string value ="";
    public string fieldValue;
    public string type="";
    public PropertyFieldItem(string v, string fv, string t) { value = v; fieldValue = fv; type = t; }
  }
}
