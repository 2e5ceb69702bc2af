// Stand-in for Visual Studio's debugger, for the tests: an expression context over a table of
// variables set up by the test. It parses and evaluates the expressions the extension builds
// (names, members with . and ->, indexes, dereferences, parentheses, numbers) and
// answers with properties that give type, value, attributes and, for raw strings, their
// characters. Members the extension does not call throw NotSupportedException.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace IxreLix.Tests
{
	class Variable
	{
		public string Type;
		public string Value;
		public enum_DBG_ATTRIB_FLAGS Attributes;
		public string RawString;
		public Variable Target;
		public Dictionary<string, Variable> Members = new Dictionary<string, Variable>();
		public List<Variable> Elements = new List<Variable>();

		public Variable(string type, string value)
		{
			Type = type;
			Value = value;
		}
	}

	class ExpressionContext : IDebugExpressionContext2
	{
		public readonly Dictionary<string, Variable> Variables = new Dictionary<string, Variable>();

		/// <summary>
		/// Every text the extension asked to parse, in order.
		/// </summary>
		public readonly List<string> Parsed = new List<string>();

		/// <summary>
		/// This stub ignores dwFlags and nRadix, while the debugger's parser reads number literals
		/// in the given radix; any text outside the small grammar below fails with E_FAIL.
		/// </summary>
		public int ParseText(string pszCode, enum_PARSEFLAGS dwFlags, uint nRadix, out IDebugExpression2 ppExpr, out string pbstrError, out uint pichError)
		{
			Parsed.Add(pszCode);
			var parser = new ExpressionParser(pszCode);
			Func<Dictionary<string, Variable>, Variable> evaluate;
			if (!parser.TryParse(out evaluate))
			{
				ppExpr = null;
				pbstrError = "syntax error";
				pichError = (uint)parser.Position;
				return VSConstants.E_FAIL;
			}
			ppExpr = new Expression(this, pszCode, evaluate);
			pbstrError = null;
			pichError = 0;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// GetName throws in this stub, whereas the debugger's expression context returns the
		/// context's name.
		/// </summary>
		public int GetName(out string pbstrName) { throw new NotSupportedException(); }
	}

	class Expression : IDebugExpression2
	{
		readonly ExpressionContext context;
		readonly string text;
		readonly Func<Dictionary<string, Variable>, Variable> evaluate;

		public Expression(ExpressionContext context, string text, Func<Dictionary<string, Variable>, Variable> evaluate)
		{
			this.context = context;
			this.text = text;
			this.evaluate = evaluate;
		}

		/// <summary>
		/// The flags, the timeout and the callback are ignored here: evaluation is an immediate
		/// lookup in the test's table, with no time limit.
		/// </summary>
		public int EvaluateSync(enum_EVALFLAGS dwFlags, uint dwTimeout, IDebugEventCallback2 pExprCallback, out IDebugProperty2 ppResult)
		{
			var variable = evaluate(context.Variables);
			ppResult = variable == null ? null : new Property(text, variable);
			return variable == null ? VSConstants.E_FAIL : VSConstants.S_OK;
		}

		/// <summary>
		/// Both throw in this stub, whereas the debugger starts an evaluation that reports through
		/// the callback, and can abort one that is running.
		/// </summary>
		public int EvaluateAsync(enum_EVALFLAGS dwFlags, IDebugEventCallback2 pExprCallback) { throw new NotSupportedException(); }
		public int Abort() { throw new NotSupportedException(); }
	}

	/// <summary>
	/// Recursive descent over: unary := * unary | postfix; postfix := primary { . name | -> name |
	/// [ unary ] }; primary := name | number | ( unary ). The result evaluates to null where a
	/// name, member or element is missing.
	/// </summary>
	class ExpressionParser
	{
		readonly string text;
		public int Position;

		public ExpressionParser(string text)
		{
			this.text = text;
		}

		public bool TryParse(out Func<Dictionary<string, Variable>, Variable> evaluate)
		{
			evaluate = Unary();
			Skip();
			return evaluate != null && Position == text.Length;
		}

		void Skip()
		{
			while (Position < text.Length && char.IsWhiteSpace(text[Position]))
				Position++;
		}

		bool Take(string token)
		{
			Skip();
			if (string.CompareOrdinal(text, Position, token, 0, token.Length) != 0)
				return false;
			Position += token.Length;
			return true;
		}

		string Name()
		{
			Skip();
			int start = Position;
			while (Position < text.Length && (char.IsLetterOrDigit(text[Position]) || text[Position] == '_'))
				Position++;
			return Position > start && !char.IsDigit(text[start]) ? text.Substring(start, Position - start) : null;
		}

		Func<Dictionary<string, Variable>, Variable> Unary()
		{
			if (!Take("*"))
				return Postfix();
			var operand = Unary();
			if (operand == null)
				return null;
			return variables =>
			{
				var pointer = operand(variables);
				return pointer == null ? null : pointer.Target;
			};
		}

		Func<Dictionary<string, Variable>, Variable> Postfix()
		{
			var result = Primary();
			while (result != null)
			{
				var inner = result;
				if (Take("->") || Take("."))
				{
					bool throughPointer = text[Position - 1] == '>';
					var member = Name();
					if (member == null)
						return null;
					result = variables =>
					{
						var owner = inner(variables);
						owner = owner != null && throughPointer ? owner.Target : owner;
						Variable value = null;
						return owner != null && owner.Members.TryGetValue(member, out value) ? value : null;
					};
				}
				else if (Take("["))
				{
					var index = Unary();
					if (index == null || !Take("]"))
						return null;
					result = variables =>
					{
						var array = inner(variables);
						var at = index(variables);
						int i;
						return array != null && at != null && int.TryParse(at.Value, out i) && i >= 0 && i < array.Elements.Count ? array.Elements[i] : null;
					};
				}
				else
					break;
			}
			return result;
		}

		Func<Dictionary<string, Variable>, Variable> Primary()
		{
			if (Take("("))
			{
				var inner = Unary();
				return inner != null && Take(")") ? inner : null;
			}
			Skip();
			int start = Position;
			while (Position < text.Length && char.IsDigit(text[Position]))
				Position++;
			if (Position > start)
			{
				var number = text.Substring(start, Position - start);
				return variables => new Variable("int", number);
			}
			var name = Name();
			if (name == null)
				return null;
			return variables =>
			{
				Variable value;
				return variables.TryGetValue(name, out value) ? value : null;
			};
		}
	}

	class Property : IDebugProperty3
	{
		readonly string name;
		readonly Variable variable;

		public Property(string name, Variable variable)
		{
			this.name = name;
			this.variable = variable;
		}

		/// <summary>
		/// This stub ignores dwRadix and dwTimeout, so values come back exactly as the test stored
		/// them, not formatted in the requested radix as the debugger's properties do.
		/// </summary>
		public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, uint dwTimeout, IDebugReference2[] rgpArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
		{
			var info = new DEBUG_PROPERTY_INFO();
			info.dwFields = dwFields;
			if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME) != 0)
				info.bstrName = name;
			if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE) != 0)
				info.bstrType = variable.Type;
			if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE) != 0)
				info.bstrValue = variable.Value;
			if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB) != 0)
				info.dwAttrib = variable.Attributes;
			pPropertyInfo[0] = info;
			return VSConstants.S_OK;
		}

		public int GetStringCharLength(out uint pLen)
		{
			pLen = variable.RawString == null ? 0 : (uint)variable.RawString.Length;
			return variable.RawString == null ? VSConstants.E_FAIL : VSConstants.S_OK;
		}

		public int GetStringChars(uint buflen, ushort[] rgString, out uint pceltFetched)
		{
			pceltFetched = Math.Min(buflen, (uint)variable.RawString.Length);
			for (int i = 0; i < pceltFetched; i++)
				rgString[i] = variable.RawString[i];
			return VSConstants.S_OK;
		}

		/// <summary>
		/// These members throw in this stub, whereas the debugger's properties implement them;
		/// EnumChildren, for example, lists a value's children there.
		/// </summary>
		public int SetValueAsString(string pszValue, uint dwRadix, uint dwTimeout) { throw new NotSupportedException(); }
		public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout) { throw new NotSupportedException(); }
		public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum) { throw new NotSupportedException(); }
		public int GetParent(out IDebugProperty2 ppParent) { throw new NotSupportedException(); }
		public int GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost) { throw new NotSupportedException(); }
		public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes) { throw new NotSupportedException(); }
		public int GetMemoryContext(out IDebugMemoryContext2 ppMemory) { throw new NotSupportedException(); }
		public int GetSize(out uint pdwSize) { throw new NotSupportedException(); }
		public int GetReference(out IDebugReference2 ppReference) { throw new NotSupportedException(); }
		public int GetExtendedInfo(ref Guid guidExtendedInfo, out object pExtendedInfo) { throw new NotSupportedException(); }
		public int CreateObjectID() { throw new NotSupportedException(); }
		public int DestroyObjectID() { throw new NotSupportedException(); }
		public int GetCustomViewerCount(out uint pcelt) { throw new NotSupportedException(); }
		public int GetCustomViewerList(uint celtSkip, uint celtRequested, DEBUG_CUSTOM_VIEWER[] rgViewers, out uint pceltFetched) { throw new NotSupportedException(); }
		public int SetValueAsStringWithError(string pszValue, uint dwRadix, uint dwTimeout, out string errorString) { throw new NotSupportedException(); }
	}
}
