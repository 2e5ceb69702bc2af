/*
 * Verifies a license key: the key text carries Base64-encoded XML between two delimiters, and
 * CheckKey decodes it, reads a holder name and number from it, and accepts it only if its XML
 * signature checks against an RSA public key stored as an embedded resource. Decode turns the
 * program's stored literals back into text before use. CheckKey reports every failure through its
 * error output and a false result, not by throwing.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.IO;

namespace IxreLix
{
	class Protection
	{
		// Removes spaces, maps the substituted characters back, decodes the Base64, then adds 7 to each byte
		public static string Decode(string s)
		{
			// Spaces are dropped, so a literal may be split by spaces anywhere; the other three
			// replacements give back characters of the standard Base64 alphabet.
			s = s.Replace(" ", "").Replace('-', '/').Replace(',', '+').Replace('.', '=');
			var b = Convert.FromBase64String(s);
			for (int i = 0; i < b.Length; i++)
				b[i] += 7;
			return Encoding.ASCII.GetString(b);
		}

		public static bool CheckKey(string orig, out string name, out string num, out string error)
		{
			// All three outputs start empty, so every early return leaves them defined.
			name = "";
			num = "";
			error = "";
			// The public key is read from the assembly's manifest resource on every call.
			var stream = typeof(Protection).Assembly.GetManifestResourceStream(
				Decode("Pmdta2JaZ0JnZWJn XlB abVxh J0 JnX2gnYGJf"));
			var reader = new StreamReader(stream);
			var publicKeyXml = reader.ReadToEnd();
			reader.Close();
			var rsaKey = new RSACryptoServiceProvider();
			rsaKey.FromXmlString(publicKeyXml);

			var delimiter1 = Decode("Ji Y mGT5nbWt i WmcZQmdlY mdeGVBabVxh G U ViXF5 nbF4ZO2VoXGQZJiYm");
			var delimiter2 = Decode("J iYmGT5nXRloXxk,Z21rYlpnGUJn ZWJnXhlQWm1 cY RlFYlx eZ2xeGTtlaFxkGSYmJg..");

			var i = orig.IndexOf(delimiter1);
			var j = orig.IndexOf(delimiter2);
			// Both delimiters must be present, with the first before the second; otherwise the
			// error shows the expected layout with both delimiters.
			if (i == -1 || j == -1 || i > j)
			{
				error = Decode("Umhu ax llYlxeZ 2x eGWRechlibBl na G 0Z b1plYl0 nGRlCbRls YWhu ZV0 ZZW h oZBlsaGZebWFiZ2 AZZWJkXhltYWJsMwYDBgM.") +
					delimiter1 + Decode("BgM6WjtbPFw9XT5eP19AYEFh QmJDY0RkRWVGZkdnSGhJaUp qS 2tMbE1 tT m5P b1BwUXFSclN zBgM6 Wj tb P Fw9X T5eP19AYEF h QmJ DY0Rk RWVGZkdn SGhJaU p qS2tMbE1tTm5Pb1BwUXFSclN zBg M6WjtbPFw9X T5e P19AYE FhQm JDY0Rk R WVGZkdnSGhJaUpqS2tMbE1tTm5Pb1BwUXFSclNzBgM.") + delimiter2;
				return false;
			}
			string xml;
			// Both encodings use exception fallbacks, so invalid bytes or unmappable characters
			// throw instead of being silently replaced.
			var utf8 = Encoding.GetEncoding(65001, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
			var cp1252 = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
			try
			{
				var b64start = i + delimiter1.Length;
				orig = orig.Substring(b64start, j - b64start).Trim();
				var bytes = Convert.FromBase64String(orig);
				xml = utf8.GetString(bytes, 0, bytes.Length);
			}
			catch (Exception e)
			{
				error = Decode("RW JcXmdsXhlfWmJlXl0ZbWgZXV5caF1e Mxk.") + e.Message;
				return false;
			}

			XmlDocument doc;
			try
			{
				doc = new XmlDocument();
				// With no resolver, external resources referenced by the document are not fetched
				// while parsing.
				doc.XmlResolver = null;
				doc.LoadXml(xml);
			}
			catch (Exception e)
			{
				error = Decode("RWJcXmdsX h ld XlxoXV5dGUhEJRlb bm0ZX1piZV5dGW1 oGWlaa2xeGVFGRTMZ") + e.Message;
				return false;
			}

			try
			{
				var sig = new SignedXml(doc);
				// The first element with this tag in this namespace is taken; if none exists,
				// nodeList[0] is null and the outer catch reports the failure.
				var nodeList = doc.GetElementsByTagName(Decode("TG JgZ1pt bmte"), Decode("YW 1taTMoKHBw cCd wL Cdoa2AoKykp KSgpMihxZ mVdbGJgHA.."));
				var sigNode = nodeList[0];
				sig.LoadXml((XmlElement)sigNode);

				// The name and number are filled in before the signature is checked, so they can
				// hold values even when the method returns false.
				name = doc.GetElementsByTagName(Decode("Z1p mXg.."))[0].InnerText;
				try
				{
					// Takes the name's characters as Windows-1252 bytes and decodes those as
					// UTF-8, which repairs UTF-8 text that was read with the wrong code page; if a
					// character has no 1252 byte or the bytes are not valid UTF-8, the fallback
					// exception (an ArgumentException) leaves the name as read.
					name = utf8.GetString(cp1252.GetBytes(name.ToCharArray()));
				}
				catch (ArgumentException) { }

				num = doc.GetElementsByTagName(Decode("b F5rYlpl"))[0].InnerText;

				var bugs = doc.GetElementsByTagName(Decode("XGhuZ20."))[0].InnerText;
				// When this element's text differs from the expected value, it is appended to the
				// name between two fixed strings.
				if (bugs != Decode("Kg..")) name += Decode("GSE.") + bugs + Decode("GW5s Xmt sIg..");

				// The signature is checked last, after every field has been read.
				if (!sig.CheckSignature(rsaKey))
				{
					error = Decode("RWJcXmd sXhlsYmBn Wm1ua14 Zb1p lYl1abWJoZx lfWmJlXl0n");
					return false;
				}

				return true;
			}
			catch (Exception e)
			{
				error = Decode("RWJc XmdsX hldXlx o XV5dG Vp nXRl RRkUZaVprbF5 d JRlbbm 0ZX1piZ V5dGW1o GW9aZWJdWm1eMxk.") + e.Message;
				return false;
			}
		}
	}
}
