/*
 * Recognizes member-access chains such as a->b.c, a::b, a<>b or a(... from a stream of classified
 * tokens and reports the text that forms a complete expression. NextToken passes tokens into Feed,
 * a state machine whose state says which piece may come next. Each accepted piece is pushed, and
 * MarkEnd marks how far the pushed pieces form a whole expression. A token the current state does
 * not accept ends the scan: Finish joins the committed pieces, reports the leftovers as backtrack
 * and overhang, and resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text;

namespace IxreLix
{
	class ExpressionScanner
	{
		/// <summary>
		/// Maps a classifier name onto the four classes the states test; "this" counts as an
		/// identifier, and anything unlisted, including the empty class of gap tokens, is unknown.
		/// </summary>
		private TokenClass Classify(string token, string classification)
		{
			if ((classification == "identifier") || ((classification == "keyword") && (token == "this")))
				return TokenClass.identifier;
			if (classification == "number")
				return TokenClass.number;
			if (classification == "operator")
				return TokenClass.op;
			if (classification == "punctuation")
				return TokenClass.op;
			return TokenClass.unknown;
		}

		public ExpressionScanner()
		{
			Reset();
		}

		public void Reset()
		{
			reset = true;

			results = new List<string>();
			real_length = 0;
			overhang = 0;
			state = StrState.identifier;
		}

		/// <summary>
		/// Set by Reset; tells NextToken to feed the current token before the next one, so a fresh
		/// scan starts at that token.
		/// </summary>
		bool reset;

		List<string> results;

		/// <summary>
		/// Count of leading pieces that form a complete expression; pieces pushed after it are
		/// dropped by Finish and counted as backtrack.
		/// </summary>
		int real_length;

		int overhang;

		StrState state;

		private void Push(string token)
		{
			results.Add(token);
		}

		/// <summary>
		/// Commits everything pushed so far; overhang is the part of the token beyond the piece
		/// pushed for it, e.g. token "(x" pushed as "(" gives 1.
		/// </summary>
		private void MarkEnd(string token)
		{
			real_length = results.Count;
			overhang = token.Length - results[results.Count - 1].Length;
		}

		private string Finish(string token, out int backtrack, out int overhang)
		{
			// Finishing on "<" right after an arrow and a member drops both, e.g. pieces a, ->, b
			// report only a.
			if (token == "<" && real_length >= 3 && results.Count == real_length && (results[real_length - 2] == "-" || results[real_length - 2] == "->"))
			{
				real_length -= 2;
				this.overhang = 0;
			}
			else if (token.StartsWith("<") && token != "<=" && real_length == 1) 
			{
				// A lone identifier before an operator starting with "<" other than "<=", such as
				// x << 2, reports nothing.
				real_length = 0;
				this.overhang = 0;
			}
			else if (real_length == 2 && results[1] == "<=")
			{
				real_length = 0;
				this.overhang = 0;
			}

			// Example: pieces a, ->, b, -> with real_length 3 give "a->b" and backtrack 1.
			string ret = string.Join("", results.ToArray(), 0, real_length);
			backtrack = results.Count - real_length;
			overhang = this.overhang;
			Reset();
			return ret;
		}

		public string NextToken(string token, string classification, string nextToken, string nextClassification, out int backtrack, out int overhang)
		{
			// The flag is cleared after Feed because a Finish inside Feed sets it again through
			// Reset.
			if (reset)
			{
				Feed(token, classification, out backtrack, out overhang);
				reset = false;
			}
			// A null next classification marks the line's last token, so the scan ends with what
			// is committed.
			if (nextClassification == null)
			{
				return Finish("", out backtrack, out overhang);
			}
			else
			{
				// With nothing scanned and the current token ending in -> or ., a following
				// identifier is a member name: it is not fed, and with reset false the next call
				// feeds only the token after it, so the member name does not start an expression.
				if (real_length == 0 && state == StrState.identifier && (token.EndsWith("->") || token.EndsWith("."))) {
					if (nextClassification == "identifier") {
						backtrack = 0;
						overhang = 0;
						return "";
					}
				}
				return Feed(nextToken, nextClassification, out backtrack, out overhang);
			}
		}

		private string Feed(string token, string classification, out int backtrack, out int overhang)
		{
			string ret = "";
			backtrack = 0;
			overhang = 0;
			TokenClass tc = Classify(token, classification);
			StrState old = state;
			var used_token = false;
			switch (state)
			{
			
				case StrState.identifier:
				{
					if (tc == TokenClass.identifier)
					{
						Push(token);
						MarkEnd(token);
						state = StrState.op;
					}
					break;
				}
				case StrState.op:
				{
					if (tc == TokenClass.op && token == "<")
					{
						Push(token);
						state = StrState.greater;
					}
					else if (tc == TokenClass.op && token == ":")
					{
						Push(token);
						state = StrState.colon;
					}
					else
					{
						if (tc == TokenClass.op && (token == "->" || token == "." || token == "::"))
						{
							// keep going...
							Push(token);
							state = StrState.identifier;
						}
						else if (tc == TokenClass.op && token.StartsWith("("))
						{
							// Only "(" is pushed for a token such as "(x"; the anything state
							// accepts nothing, so the next token ends the scan.
							Push("(");
							MarkEnd(token);
							state = StrState.anything;
						}
						else if (tc == TokenClass.op && token == "[]")
						{
							Push(token);
							state = StrState.close_bracket;
						}
					}
					break;
				}
				case StrState.greater:
				{
					if (tc == TokenClass.op && token == ">")
					{
						Push(token);
						state = StrState.identifier;
					}
					break;
				}
				case StrState.colon:
				{
					if (tc == TokenClass.op && token == ":")
					{
						Push(token);
						state = StrState.identifier;
					}
					break;
				}
				case StrState.close_bracket:
				{
					// Inside [] the contents are taken without a state change; used_token keeps
					// the unchanged state from ending the scan.
					if ((tc == TokenClass.identifier) || (tc == TokenClass.number) || IsCastToken(token))
					{
						Push(token);
						used_token = true;
						break;
					}
					if (tc == TokenClass.op && token.StartsWith(")"))
					{
						Push(")");
						MarkEnd(token);
						// ")*" continues as -> and ")[" as .[, each expecting an identifier; only
						// the ")" is committed.
						if (token == ")*")
						{
							Push("->");
							state = StrState.identifier;
						}
						else if (token == ")[")
						{
							Push(".[");
							state = StrState.identifier;
						}
						else
							state = StrState.op;
					}
					break;
				}
			}

			// Any token that leaves the state unchanged ends the expression and goes to Finish for
			// its special cases.
			if (state == old) {
				if(!used_token)
					ret = Finish(token, out backtrack, out overhang);
			}
			return ret;
		}

		private static bool IsCastToken(string token)
		{
			return token == "*" || token == "[" || token == "&" || token == "<"
				|| token == "char" || token == "wchar_t" || token == "int" || token == "long"
				|| token == ">" || token == "::";
		}

		enum StrState
		{
			identifier,
			op,
			greater,
			colon,
			close_bracket,
			close_paren,
			anything,
		}

		enum TokenClass
		{
			identifier,
			number,
			op,
			unknown,
		}

	}
}
