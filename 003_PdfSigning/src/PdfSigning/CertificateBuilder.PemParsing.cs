/*
 * Loads keys and certificates from text or binary input into a CertificateStore and supports
 * finding entries by subject. LoadKeyInput is the entry point. It first tries to split text into
 * PEM blocks with ParsePemBlocks, which uses ReadLine, IsBase64Text, ParseHeaders and
 * NormalizePemBody, and turns each block into a store entry by its label. If that fails, it tries
 * binary and text formats one after another (DER certificate, PFX, P7B, BCFKS, XML, PPK, JWK,
 * OpenSSH lines, SSH blob) until one succeeds. Each success can report a format code through the
 * optional one-element array, and GetFormatName turns codes into display names.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using System.Collections.Generic;
using App.Core;

namespace PdfSigning
{
	internal partial class CertificateBuilder
	{
		/// <summary>
		/// Walks an XML key document and fills two output lists: certificates with
		/// CertificateParser objects and keys with KeyStoreEntry objects. Throws PdfException 271
		/// when none of the three element names appears anywhere in the text, or when the walk
		/// finds nothing to add.
		/// </summary>
		public static void ParseXmlKeys(string xml, ObjectList certificates, ObjectList keys)
		{
			// Case-insensitive substring test on the raw text, so the DOM is only built when a
			// known element name occurs somewhere, even inside text content.
			if (xml.IndexOf("DSAKeyValue", StringComparison.OrdinalIgnoreCase) >= 0 || xml.IndexOf("RSAKeyValue", StringComparison.OrdinalIgnoreCase) >= 0 || xml.IndexOf("X509Data", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				XmlStreamParser parser = new XmlStreamParser(null, new object());
				parser.SetBuildDom(true);
				parser.WriteText(xml);
				// Stack of nodes still to visit. Popping from the end gives a depth-first walk in
				// which siblings are visited last-first. For example, with two X509Data siblings A
				// then B, B's certificate is added to the list before A's.
				ObjectList pending = new ObjectList();
				if (parser.RootNode != null)
				{
					pending.Add(parser.RootNode);
				}
				while (pending.Count > 0)
				{
					NavNode node = (NavNode)pending[pending.Count - 1]; pending.RemoveAt(pending.Count - 1);
					if (node.MatchesName("X509Data"))
					{
						// Only the first X509Certificate child is used, so any further
						// certificates in the same X509Data element are skipped.
						NavNode certificateNode = node.FindFirstChild("X509Certificate");
						if (certificateNode != null)
						{
							// The element text is base64-decoded and parsed at once. A parse
							// failure propagates out and aborts the whole walk.
							certificates.Add(new CertificateParser(StringUtil.FromBase64(certificateNode.GetTextBuffer())));
						}
					}
					else
					{
						if (node.MatchesName("RSAKeyValue"))
						{
							// KeyType 1 marks an RSA entry. Each recognised child fills one
							// RsaParameters field, unrecognised children are ignored, and fields
							// with no matching child stay unset.
							KeyStoreEntry rsaKey = new KeyStoreEntry();
							rsaKey.KeyType = 1;
							for (int i = 0; i < node.CountChildren(); i++)
							{
								NavNode child = node.GetChildAt(i);
								if (child.MatchesName("Modulus"))
								{
									rsaKey.RsaParameters.Modulus = StringUtil.FromBase64(child.GetTextBuffer());
								}
								else
								{
									if (child.MatchesName("Exponent"))
									{
										rsaKey.RsaParameters.Exponent = StringUtil.FromBase64(child.GetTextBuffer());
									}
									else
									{
										if (child.MatchesName("D"))
										{
											rsaKey.RsaParameters.D = StringUtil.FromBase64(child.GetTextBuffer());
										}
										else
										{
											if (child.MatchesName("P"))
											{
												rsaKey.RsaParameters.P = StringUtil.FromBase64(child.GetTextBuffer());
											}
											else
											{
												if (child.MatchesName("Q"))
												{
													rsaKey.RsaParameters.Q = StringUtil.FromBase64(child.GetTextBuffer());
												}
												else
												{
													if (child.MatchesName("InverseQ"))
													{
														rsaKey.RsaParameters.InverseQ = StringUtil.FromBase64(child.GetTextBuffer());
													}
												}
											}
										}
									}
								}
							}
							// The entry is added even when no child matched, so an empty
							// RSAKeyValue still yields a key entry.
							keys.Add(rsaKey);
						}
						else
						{
							if (node.MatchesName("DSAKeyValue"))
							{
								// KeyType 2 marks a DSA entry, filled the same way from P, Q, G, Y
								// and X children.
								KeyStoreEntry dsaKey = new KeyStoreEntry();
								dsaKey.KeyType = 2;
								for (int i = 0; i < node.CountChildren(); i++)
								{
									NavNode child = node.GetChildAt(i);
									if (child.MatchesName("P"))
									{
										dsaKey.DsaParameters.P = StringUtil.FromBase64(child.GetTextBuffer());
									}
									else
									{
										if (child.MatchesName("Q"))
										{
											dsaKey.DsaParameters.Q = StringUtil.FromBase64(child.GetTextBuffer());
										}
										else
										{
											if (child.MatchesName("G"))
											{
												dsaKey.DsaParameters.G = StringUtil.FromBase64(child.GetTextBuffer());
											}
											else
											{
												if (child.MatchesName("Y"))
												{
													dsaKey.DsaParameters.Y = StringUtil.FromBase64(child.GetTextBuffer());
												}
												else
												{
													if (child.MatchesName("X"))
													{
														dsaKey.DsaParameters.X = StringUtil.FromBase64(child.GetTextBuffer());
													}
												}
											}
										}
									}
								}
								keys.Add(dsaKey);
							}
							else
							{
								// Only nodes that are not X509Data, RSAKeyValue or DSAKeyValue
								// have their children queued, so matched elements are never
								// searched for nested matches.
								for (int i = 0; i < node.CountChildren(); i++)
								{
									pending.Add(node.GetChildAt(i));
								}
							}
						}
					}
				}
				// A document that contains the keywords but yields no usable element fails with
				// the same error as one that lacks them.
				if (certificates.Count <= 0 && keys.Count <= 0)
				{
					throw new PdfException(271, "Cannot open certificate store: XML encoding method is unknown.");
				}
			}
			else
			{
				throw new PdfException(271, "Cannot open certificate store: XML encoding method is unknown.");
			}
		}

		/// <summary>
		/// Returns the index of the entry whose subject best fits the given text, or -1 when the
		/// list is empty or nothing fits. Each entry is cast to CertificateChoice3, and its subject
		/// name entries are turned into a string with EncodeBuffer.
		/// </summary>
		public static int FindMatchingEntry(ObjectList entries, string subject)
		{
			if (entries.Count == 0)
			{
				return -1;
			}
			// Remembers the first entry that matches only by case-insensitive substring. It is
			// returned only if no entry matches through DnContains.
			int partialMatch = -1;
			for (int i = 0; i < entries.Count; i++)
			{
				// Null slots are skipped, so a list that holds only nulls returns -1.
				if (entries[i] != null)
				{
					string name = EncodeBuffer(((CertificateChoice3)entries[i]).SequenceOption.signedBundle.Subject.NameEntries);
					// A null, empty or "*" subject selects the first non-null entry.
					if (subject == null || (subject.Length == 0) || subject.Equals("*"))
					{
						return i;
					}
					else
					{
						if (DnContains(name, subject) || DnContains(NormalizeDistinguishedName(name), NormalizeDistinguishedName(subject)))
						{
							return i;
						}
						else
						{
							// Only the first substring candidate is kept, and a later DnContains
							// match still wins. For example, if entry 0 matches by substring and
							// entry 2 by DnContains, the method returns 2.
							if (partialMatch < 0)
							{
								if (name.ToLower(System.Globalization.CultureInfo.InvariantCulture).Contains(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture)) || NormalizeDistinguishedName(name).ToLower(System.Globalization.CultureInfo.InvariantCulture).Contains(NormalizeDistinguishedName(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture))))
								{
									partialMatch = i;
								}
							}
						}
					}
				}
			}
			return partialMatch;
		}

		/// <summary>
		/// Reads one line starting at start into line[0] and returns the index where the next line
		/// begins. The one-element array acts as an output parameter.
		/// </summary>
		private static int ReadLine(string text, int start, string[] line)
		{
			line[0] = "";
			int end = start;
			while(end < text.Length && text[end] != '\r' && text[end] != '\n')
			{
				end++;
			}
			line[0] = StringUtil.SubstringRange(text, start, end);
			// CRLF counts as one terminator and a lone CR or LF as one character. For "ab\r\ncd"
			// with start 0, line[0] is "ab" and the result is 4. At the end of the text the result
			// is text.Length.
			if (end + 1 < text.Length && text[end] == '\r' && text[end + 1] == '\n')
			{
				return end + 2;
			}
			else
			{
				if (end < text.Length)
				{
					return end + 1;
				}
				else
				{
					return end;
				}
			}
		}

		/// <summary>
		/// True when every character is in the base64 alphabet, with '=' allowed only as the final
		/// one or two characters. "ab==" and "ab=" pass, "a=b" fails, and an empty string passes.
		/// </summary>
		private static bool IsBase64Text(string text)
		{
			for(int i = 0; i < text.Length; i++)
			{
				char ch = text[i];
				if (ch != '/' && ch != '+')
				{
					if (ch < '0' || ch > '9')
					{
						if (ch < 'a' || ch > 'z')
						{
							if (ch < 'A' || ch > 'Z')
							{
								if (ch == '=' && i + 1 == text.Length)
								{
									return true;
								}
								else
								{
									if (ch == '=' && i + 2 == text.Length && text[i + 1] == '=')
									{
										return true;
									}
									else
									{
										return false;
									}
								}
							}
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Advances past spaces, tabs, CR and LF and returns the first other index, or text.Length.
		/// </summary>
		private static int SkipWhitespace(string text, int pos)
		{
			while(pos < text.Length && (text[pos] == ' ' || text[pos] == '\t' || text[pos] == '\r' || text[pos] == '\n'))
			{
				pos++;
			}
			return pos;
		}

		/// <summary>
		/// Parses "Name: value" lines joined by CRLF into a Hashtable, or returns null when no
		/// header was found. For "DEK-Info: AES-128-CBC,ABCD" the key is "DEK-Info" and the value
		/// is "AES-128-CBC,ABCD".
		/// </summary>
		private static Hashtable ParseHeaders(string text)
		{
			Hashtable headers = new Hashtable();
			if (text != null && text.Length > 0)
			{
				int pos = 0;
				// Continues only while another colon lies ahead of pos. Text after the last
				// colon-bearing line is not parsed.
				while(pos < text.Length && text.IndexOf(':', pos) > 0)
				{
					string name = "";
					string value = "";
					while (text[pos] != ':')
					{
						name += text[pos].ToString(); pos++;
					}
					pos++;
					// Spaces after the colon are skipped; tabs are not.
					while(pos < text.Length)
					{
						if (text[pos] != ' ')
						{
							break;
						}
						else
						{
							pos++;
						}
					}
					while(pos < text.Length && text[pos] != '\r')
					{
						// A backslash directly before CRLF joins the next line to this value, and
						// those three characters are dropped.
						if(text[pos] == '\\' && pos + 2 < text.Length && text[pos + 1] == '\r' && text[pos + 2] == '\n')
						{
							pos += 3;
						}
						else
						{
							value += text[pos].ToString(); pos++;
						}
					}
					// Skips the CR that ended the value and the LF assumed to follow it.
					pos += 2;
					name.Trim();
					value.Trim();
					CoreUtilities.SyncSet(headers, name, value);
				}
			}
			// Callers treat null as "no headers", so an empty table is never returned.
			if (headers.Count <= 0)
			{
				return null;
			}
			else
			{
				return headers;
			}
		}

		/// <summary>
		/// Rebuilds a PEM block written on one line as three CRLF-separated lines, or returns ""
		/// when the delimiters or labels do not fit. For example, "-----BEGIN
		/// CERTIFICATE-----MIIB...-----END CERTIFICATE-----" becomes the begin line, the base64
		/// line and the end line.
		/// </summary>
		public static string NormalizePemBody(string text)
		{
			App.Core.TextBuilder builder = new App.Core.TextBuilder();
			text = text.Trim();
			if (!text.StartsWith("----", StringComparison.OrdinalIgnoreCase))
			{
				return "";
			}
			// The search starts at 4 so the opening dashes are not found again. In the example
			// above it finds the dashes after "CERTIFICATE" at index 22, and pos becomes 26.
			int pos = text.IndexOf("----", 4, StringComparison.OrdinalIgnoreCase);
			if (pos < 0)
			{
				return "";
			}
			pos += 4;
			// The label is the begin line with dashes and tabs turned into spaces and "BEGIN"
			// removed, which gives "CERTIFICATE" in the example.
			string label = StringUtil.SubstringRange(text, 0, pos).Replace('-', ' ').Replace('\t', ' ').Replace("BEGIN", "").Trim();
			// Takes in a fifth closing dash, so both four-dash and five-dash delimiters split at
			// the right place.
			if (pos < text.Length && text[pos] == '-')
			{
				pos++;
			}
			builder.Append(StringUtil.SubstringRange(text, 0, pos)).Append("\r\n");
			int end = text.IndexOf("----", pos, StringComparison.OrdinalIgnoreCase);
			if (end < 0)
			{
				return "";
			}
			builder.Append(StringUtil.SubstringRange(text, pos, end)).Append("\r\n");
			string endLine = StringUtil.SubstringFrom(text, end);
			if (!endLine.EndsWith("----", StringComparison.OrdinalIgnoreCase))
			{
				return "";
			}
			// The end line must give the same label once "END" is removed, so BEGIN X ... END Y
			// returns "".
			if (!label.Equals(endLine.Replace('-', ' ').Replace('\t', ' ').Replace("END", "").Trim()))
			{
				return "";
			}
			builder.Append(endLine);
			return builder.GetText();
		}

		/// <summary>
		/// Splits text into PEM blocks and appends each block's label, header table (or null) and
		/// decoded body to three parallel lists, so index i refers to the same block in all three.
		/// Returns true when at least one block was added, even if a later block was malformed.
		/// </summary>
		public static bool ParsePemBlocks(string text, ObjectList tags, ObjectList headers, ObjectList bodies)
		{
			int pos = 0;
			int length = text.Length;
			// State machine. 0 finds a dashed line, 1 checks the BEGIN line, 2 looks ahead at the
			// first content line, 3 collects headers, 4 collects base64, and 5 checks the END
			// line. PrivateHundred reparses single-line input.
			int state = 0;
			string label = "";
			Hashtable headerTable = null;
			byte[] body = null;
			string[] line = new string[] { "" };
			string dashes = "";
			string error = null;
			TextBuilder buffer = null;
			// State 5 must still run after the END line has been read as the last line of the
			// text, when pos already equals length.
			while (pos < length || state == 5)
			{
				switch(state)
				{
					case 0:
						label = "";
						dashes = "";
						pos = SkipWhitespace(text, pos);
						pos = ReadLine(text, pos, line);
						line[0] = line[0].Trim();
						// Lines that do not start and end with dashes are skipped, so text before
						// or between blocks is ignored.
						if (!line[0].StartsWith("----", StringComparison.OrdinalIgnoreCase) || !line[0].EndsWith("----", StringComparison.OrdinalIgnoreCase))
						{
							break;
						}
						// The delimiter line took the whole remaining text, which happens with
						// single-line PEM. Normalising it splits it into real lines before the
						// search restarts.
						if (pos == text.Length)
						{
							pos = 0;
							state = PrivateHundred;
						}
						else
						{
							state = 1;
						}
						break;

					case 1:
						string beginLine = line[0];
						for (int i = 0; i < beginLine.Length && beginLine[i] == '-'; i++)
						{
							dashes += beginLine[i].ToString();
						}
						// Only four or five leading dashes are accepted, and the line must end
						// with the same dash run. The label is whatever follows "BEGIN ".
						if (dashes.Length == 4 || dashes.Length == 5)
						{
							if (beginLine.EndsWith(dashes, StringComparison.OrdinalIgnoreCase))
							{
								beginLine = StringUtil.SubstringRange(beginLine, dashes.Length, beginLine.Length - dashes.Length).Trim();
								if (beginLine.StartsWith("BEGIN ", StringComparison.OrdinalIgnoreCase))
								{
									label = StringUtil.SubstringFrom(beginLine, "BEGIN ".Length).Trim();
									state = 2;
									break;
								}
							}
						}
						error = "Invalid begin: " + beginLine;
						break;
					// ReadLine's result is not stored into pos here, so the first content line is
					// only looked at and is read again by state 3 or 4.
					case 2:
						ReadLine(text, pos, line);
						line[0] = line[0].Trim();
						buffer = new TextBuilder();
						headerTable = null;
						// A first line that is already base64 means the block has no headers.
						if (IsBase64Text(line[0]))
						{
							state = 4;
							break;
						}
						if (!line[0].Contains(":"))
						{
							error = "Invalid PEM line: " + line[0];
							break;
						}
						state = 3;
						break;
					// Header lines are gathered into the buffer, joined by CRLF, until the first
					// blank line or the first base64 line.
					case 3:
						pos = ReadLine(text, pos, line);
						line[0] = line[0].Trim();
						if (line[0].Length <= 0)
						{
							headerTable = ParseHeaders(buffer.GetText());
							buffer.ClearText();
							state = 4;
						}
						else
						{
							// A base64-looking line still counts as a header continuation when the
							// buffer ends with a backslash. Otherwise it is the first body line
							// and is moved into the cleared buffer.
							if (!buffer.EndsWith("\\") && IsBase64Text(line[0]))
							{
								headerTable = ParseHeaders(buffer.GetText());
								buffer.SetText(line[0]);
								state = 4;
							}
							else
							{
								if (buffer.TextLength() > 0)
								{
									buffer.AppendText("\r\n");
								}
								buffer.AppendText(line[0]);
							}
						}
						break;
					case 4:
						pos = ReadLine(text, pos, line);
						line[0] = line[0].Trim();
						// Body lines are concatenated without separators. Empty lines pass
						// IsBase64Text and add nothing, and the first other line is taken as the
						// END line.
						if (IsBase64Text(line[0]))
						{
							buffer.AppendText(line[0]);
							break;
						}
						body = StringUtil.FromBase64(buffer.ToString());
						state = 5;
						break;

					// The END line must use the same dash count as the BEGIN line and the exact
					// text "END " plus the label, case-sensitively.
					case 5:
						string endLine = line[0];
						if(endLine.StartsWith(dashes, StringComparison.OrdinalIgnoreCase) && endLine.EndsWith(dashes, StringComparison.OrdinalIgnoreCase))
						{
							endLine = StringUtil.SubstringRange(endLine, dashes.Length, endLine.Length - dashes.Length).Trim();
							if(endLine.Equals("END " + label))
							{
								tags.Add(label);
								headers.Add(headerTable);
								bodies.Add(body);
								state = 0;
								break;
							}
						}
						error = "Invalid end: " + endLine;
						break;
					// Replaces the text with its normalised multi-line form and restarts at state
					// 0. If normalising fails, the text is empty and the loop ends with no block.
					case PrivateHundred:
						text = NormalizePemBody(text);
						pos = 0;
						length = text.Length;
						state = 0;
						break;
				}
				// The first error stops parsing, but blocks already appended stay in the lists.
				if (error != null)
				{
					break;
				}
			}
			return tags.Count > 0;
		}

		/// <summary>
		/// Returns the decoded body of the first PEM block whose label equals label, or null. The
		/// substring test avoids a full parse when either delimiter text is absent.
		/// </summary>
		public static byte[] GetPemPayload(string text, string label)
		{
			if (text.Contains("BEGIN " + label) && text.Contains("END " + label))
			{
				ObjectList tags = new ObjectList();
				ObjectList headers = new ObjectList();
				ObjectList bodies = new ObjectList();
				if (!ParsePemBlocks(text, tags, headers, bodies))
				{
					return null;
				}
				for (int i = 0; i < tags.Count; i++)
				{
					if (label.Equals(tags[i]))
					{
						return (byte[])bodies[i];
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Loads raw bytes without treating them as a file path and without logging.
		/// </summary>
		public static void LoadKeyData(CertificateStore store, byte[] data, string password)
		{
			LoadKeyInput(store, data, false, password, null, null, null);
		}

		/// <summary>
		/// Fills store from data, which may be PEM text, a file path, binary DER or another key
		/// text format. loadedFromFile and format are optional one-element output arrays, and log,
		/// when given, collects a trace of each attempt.
		/// </summary>
		public static void LoadKeyInput(CertificateStore store, byte[] data, bool checkForFile, string password, TextBuilder log, bool[] loadedFromFile, int[] format)
		{
			// The store is cleared first, so a failed load leaves it empty and never mixes in
			// older entries.
			store.Reset();
			bool fromMemory = true;
			if (loadedFromFile != null)
			{
				loadedFromFile[0] = false;
			}
			if (format != null)
			{
				format[0] = 0;
			}
			// Short printable input is read as a file path unless it starts like a PEM header. The
			// file's bytes then replace data, and format codes switch to their file variants.
			if (checkForFile && data.Length < 1024 && StringUtil.IsPrintable(data))
			{
				string path = StringUtil.Latin1Text(data);
				if (path.StartsWith("-----BEGIN ", StringComparison.OrdinalIgnoreCase) == false && CoreUtilities.IsWellFormedPath(path))
				{
					if (log != null)
					{
						log.AppendText("Input data is in file format.\r\n");
					}
					data = ReadFileBytes(path);
					if (loadedFromFile != null)
					{
						loadedFromFile[0] = true;
					}
					fromMemory = false;
				}
			}
			string text = StringUtil.BytesAsText(data);
			bool isText = StringUtil.IsText(data);
			ObjectList certificates = new ObjectList();
			ObjectList keys = new ObjectList();
			ObjectList tags = new ObjectList();
			ObjectList headers = new ObjectList();
			ObjectList bodies = new ObjectList();
			// PEM branch. Each block gets its own KeyStoreEntry and store entry, and failures of
			// private key blocks are recorded so later blocks can still load.
			if (isText && ParsePemBlocks(text, tags, headers, bodies))
			{
				if (log != null)
				{
					log.AppendText("Parsed PEM input data successfully.\r\n");
				}
				PdfException lastError = null;
				CertificateParser certificate = null;
				KeyStoreEntry privateKey = null;
				for (int i = 0; i < tags.Count; i++)
				{
					KeyStoreEntry key = new KeyStoreEntry();
					string tag = (string)tags[i];
					Hashtable headerTable = (Hashtable)headers[i];
					byte[] body = (byte[])bodies[i];
					if (log != null)
					{
						log.AppendText("current tag: " + tag + "\r\n");
					}
					if (tag.Equals("PKCS7"))
					{
						CertList certList = new CertList();
						certList.LoadCertificates(body);
						if (format != null)
						{
							format[0] = (fromMemory ? CurveBrainpoolP192r1 : CurveBrainpoolP160r1);
						}
						StoreEntry entry = new StoreEntry();
						entry.List = certList;
						entry.Data = data;
						store.AddEntry(entry);
					}
					else
					{
						// certificate keeps the last CERTIFICATE block, and the entry's Data is
						// that block re-encoded as PEM.
						if (tag.Equals("CERTIFICATE"))
						{
							CertificateParser parsed = new CertificateParser(body);
							if (format != null)
							{
								format[0] = (fromMemory ? 7 : 6);
							}
							StoreEntry entry = new StoreEntry();
							entry.Certificate = parsed;
							entry.Data = StringUtil.ToPem(body, "CERTIFICATE");
							store.AddEntry(entry);
							certificate = parsed;
						}
						else
						{
							if (tag.Equals("SSH2 ENCRYPTED PRIVATE KEY"))
							{
								LoadSsh2EncryptedKey(key, body, password);
								if (format != null)
								{
									format[0] = (fromMemory ? 7 : 6);
								}
								StoreEntry entry = new StoreEntry();
								entry.Key = key;
								entry.Data = StringUtil.ToBytes(ExportPkcs8(key));
								store.AddEntry(entry);
							}
							else
							{
								if (tag.Equals("SSH2 PUBLIC KEY"))
								{
									LoadSshPublicKeyBlob(key, body);
									if (format != null)
									{
										format[0] = (fromMemory ? 7 : 6);
									}
									StoreEntry entry = new StoreEntry();
									entry.Key = key;
									entry.Data = StringUtil.ToBytes(ExportPkcs8(key));
									entry.Key.SetPublicKeyPemBody(StringUtil.Base64Encode(body));
									store.AddEntry(entry);
								}
								else
								{
									if (tag.Equals("OPENSSH PRIVATE KEY"))
									{
										LoadOpenSshPrivateKey(key, body, password);
										if (format != null)
										{
											format[0] = (fromMemory ? 7 : 6);
										}
										StoreEntry entry = new StoreEntry();
										entry.Key = key;
										entry.Data = StringUtil.ToBytes(ExportPkcs8(key));
										store.AddEntry(entry);
									}
									else
									{
										// Both PKCS#8 labels go through the same loader, and the
										// fourth argument marks the encrypted form. On success,
										// continue skips the remaining tag checks.
										if (tag.Equals("ENCRYPTED PRIVATE KEY") || tag.Equals("PRIVATE KEY"))
										{
											try
											{
												LoadPkcs8PrivateKey(key, body, false, tag.Equals("ENCRYPTED PRIVATE KEY"), password);
												if (format != null)
												{
													format[0] = (fromMemory ? 7 : 6);
												}
												StoreEntry entry = new StoreEntry();
												entry.Key = key;
												entry.Data = StringUtil.ToBytes(ExportPkcs8(key));
												store.AddEntry(entry);
												privateKey = key;
												continue;
											}
											catch (PdfException ex)
											{
												// Only the most recent private key failure is kept,
												// and it decides the throws after the loop.
												lastError = ex;
												if (log != null)
												{
													log.AppendText("Parse " + tag + " failed: " + PdfException.GetMessage(ex) + ".\r\n");
												}
											}
										}
										if (tag.Equals("PUBLIC KEY"))
										{
											LoadPemPublicKey(key, StringUtil.BytesAsText(StringUtil.ToPem(body, "PUBLIC KEY")));
											if (format != null)
											{
												format[0] = (fromMemory ? 7 : 6);
											}
											StoreEntry entry = new StoreEntry();
											entry.Key = key;
											entry.Data = StringUtil.ToBytes(ExportPkcs8(key));
											entry.Key.SetPublicKeyPemBody(StringUtil.Base64Encode(body));
											store.AddEntry(entry);
										}
										else
										{
											// Legacy encrypted PEM keys carry the cipher name and
											// IV in a DEK-Info header: the first comma-separated
											// field is the cipher and the second is converted by
											// StringUtil.DecodeData. Without the header, both stay
											// null.
											string cipher = null;
											byte[] iv = null;
											if (headerTable != null && CoreUtilities.SyncGet(headerTable, "DEK-Info") != null)
											{
												string[] dekInfo = StringUtil.Split((string)CoreUtilities.SyncGet(headerTable, "DEK-Info"), ",", true);
												cipher = dekInfo[0];
												iv = StringUtil.DecodeData(8, StringUtil.ToBytes(dekInfo[1]));
											}
											if (tag.Equals("RSA PRIVATE KEY"))
											{
												try
												{
													// body is replaced by EncryptPrivateKey's output
													// before import. The same pattern repeats for the
													// DSA and EC labels with key types 2 and 3.
													body = EncryptPrivateKey(body, password, cipher, iv, false);
													ImportKeyBytes(key, 1, body);
													if (format != null)
													{
														format[0] = (fromMemory ? 7 : 6);
													}
													StoreEntry entry = new StoreEntry();
													entry.Key = key;
													entry.Data = StringUtil.ToBytes(ExportPkcs8(key));
													store.AddEntry(entry);
													privateKey = key;
													continue;
												}
												catch (PdfException ex)
												{
													lastError = ex;
													if (log != null)
													{
														log.AppendText("Parse RSA PRIVATE KEY failed: " + PdfException.GetMessage(ex) + ".\r\n");
													}
												}
											}
											if (tag.Equals("DSA PRIVATE KEY"))
											{
												try
												{
													body = EncryptPrivateKey(body, password, cipher, iv, false);
													ImportKeyBytes(key, 2, body);
													if (format != null)
													{
														format[0] = (fromMemory ? 7 : 6);
													}
													StoreEntry entry = new StoreEntry();
													entry.Key = key;
													entry.Data = StringUtil.ToBytes(ExportPkcs8(key));
													store.AddEntry(entry);
													privateKey = key;
													continue;
												}
												catch (PdfException ex)
												{
													lastError = ex;
													if (log != null)
													{
														log.AppendText("Parse DSA PRIVATE KEY failed: " + PdfException.GetMessage(ex) + ".\r\n");
													}
												}
											}
											if (tag.Equals("EC PRIVATE KEY"))
											{
												try
												{
													body = EncryptPrivateKey(body, password, cipher, iv, false);
													ImportKeyBytes(key, 3, body);
													if (format != null)
													{
														format[0] = (fromMemory ? 7 : 6);
													}
													StoreEntry entry = new StoreEntry();
													entry.Key = key;
													entry.Data = StringUtil.ToBytes(ExportPkcs8(key));
													store.AddEntry(entry);
													privateKey = key;
													continue;
												}
												catch (PdfException ex)
												{
													lastError = ex;
													if (log != null)
													{
														log.AppendText("Parse EC PRIVATE KEY failed: " + PdfException.GetMessage(ex) + ".\r\n");
													}
												}
											}
											// Public key labels are re-wrapped as PEM text for
											// LoadPemPublicKey, and the base64 of the original
											// body is kept on the key.
											if (tag.Equals("RSA PUBLIC KEY"))
											{
												LoadPemPublicKey(key, StringUtil.BytesAsText(StringUtil.ToPem(body, "RSA PUBLIC KEY")));
												if (format != null)
												{
													format[0] = (fromMemory ? 7 : 6);
												}
												StoreEntry entry = new StoreEntry();
												entry.Key = key;
												entry.Data = StringUtil.ToBytes(ExportPkcs8(key));
												entry.Key.SetPublicKeyPemBody(StringUtil.Base64Encode(body));
												store.AddEntry(entry);
											}
											else
											{
												if (tag.Equals("DSA PUBLIC KEY"))
												{
													LoadPemPublicKey(key, StringUtil.BytesAsText(StringUtil.ToPem(body, "DSA PUBLIC KEY")));
													if (format != null)
													{
														format[0] = (fromMemory ? 7 : 6);
													}
													StoreEntry entry = new StoreEntry();
													entry.Key = key;
													entry.Data = StringUtil.ToBytes(ExportPkcs8(key));
													entry.Key.SetPublicKeyPemBody(StringUtil.Base64Encode(body));
													store.AddEntry(entry);
												}
												else
												{
													if (tag.Equals("EC PUBLIC KEY"))
													{
														LoadPemPublicKey(key, StringUtil.BytesAsText(StringUtil.ToPem(body, "EC PUBLIC KEY")));
														if (format != null)
														{
															format[0] = (fromMemory ? 7 : 6);
														}
														StoreEntry entry = new StoreEntry();
														entry.Key = key;
														entry.Data = StringUtil.ToBytes(ExportPkcs8(key));
														entry.Key.SetPublicKeyPemBody(StringUtil.Base64Encode(body));
														store.AddEntry(entry);
													}
													else
													{
														if (tag.Equals("SECURITY KEY"))
														{
															// A SECURITY KEY block hands the whole input text,
															// not only this block, to PemEntry.
															PemEntry pemEntry = new PemEntry();
															pemEntry.ParseCertificateStore(text, password);
															if (format != null)
															{
																format[0] = CurveBrainpoolP224t1;
															}
															StoreEntry entry = new StoreEntry();
															entry.Pem = pemEntry;
															entry.Data = data;
															store.AddEntry(entry);
														}
														else
														{
															if (log != null)
															{
																log.AppendText("Unknown PEM tag (" + tag + ") was ignored.\r\n");
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
				// An error with code 9999 is thrown even when other blocks loaded.
				if (lastError != null && lastError.GetCode() == 9999)
				{
					throw lastError;
				}
				// Input made of exactly one certificate and one private key is exported as a PFX
				// with the same password and reloaded. LoadKeyData resets the store, so the PFX
				// entry replaces the separate entries, and the format is then reported as PEM.
				if (tags.Count == 2 && certificate != null && privateKey != null)
				{
					byte[] pfx = ExportPfx(certificate.Certificate.SequenceOption, password, privateKey, null, "2.16.840.1.101.3.4.1.42", "2.16.840.1.101.3.4.1.42");
					LoadKeyData(store, pfx, password);
					if (format != null)
					{
						format[0] = (fromMemory ? 7 : 6);
					}
				}
				else
				{
					// In every other case the format is reported as PEM only when both a
					// certificate and a private key were seen and linking them succeeds.
					if (certificate != null && privateKey != null && store.LinkKeysToCertificates() && format != null)
					{
						format[0] = (fromMemory ? 7 : 6);
					}
				}
				// The saved error is thrown only if no block produced an entry.
				if (store.IsEmpty() && lastError != null)
				{
					throw lastError;
				}
			}
			else
			{
				// Non-PEM branch. Text that is entirely base64 is decoded to binary first, but the
				// later text-based attempts still read the original text.
				if (isText && IsBase64Input(text))
				{
					data = StringUtil.FromBase64(text);
				}
				bool parsed = false;
				// The binary container parsers are tried only when data is valid DER, in this
				// order: certificate, PFX, P7B, BCFKS.
				if (DerStream.IsValidEncoding(data, true))
				{
					try
					{
						CertificateParser parsedCertificate = new CertificateParser(data);
						if (format != null)
						{
							format[0] = (fromMemory ? 7 : 6);
						}
						StoreEntry entry = new StoreEntry();
						entry.Certificate = parsedCertificate;
						entry.Data = StringUtil.ToPem(data, "CERTIFICATE");
						store.AddEntry(entry);
						if (log != null)
						{
							log.AppendText("Successfully parsed ASN.1 input data as X509 certificate.\r\n");
						}
						parsed = true;
					}
					catch (Exception ex)
					{
						if (log != null)
						{
							log.AppendText("Parsing ASN.1 input data as X509 certificate failed: " + PdfException.GetMessage(ex) + "\r\n");
						}
					}
					if (!parsed)
					{
						try
						{
							PfxData pfxData = new PfxData();
							pfxData.ParseContainer(data, password);
							if (format != null)
							{
								format[0] = (fromMemory ? 3 : 2);
							}
							StoreEntry entry = new StoreEntry();
							entry.Subjects = pfxData;
							entry.Data = data;
							store.AddEntry(entry);
							if (log != null)
							{
								log.AppendText("Successfully parsed ASN.1 input data as PFX certificate.\r\n");
							}
							parsed = true;
						}
						catch (Exception ex)
						{
							if (log != null)
							{
								log.AppendText("Parsing ASN.1 input data as PFX certificate failed: " + PdfException.GetMessage(ex) + "\r\n");
							}
							// Code 9999 is rethrown. Code 500 ends the load with the PFX format
							// code set and no entry added.
							if (ex is PdfException && ((PdfException)ex).GetCode() == 9999)
							{
								throw ex;
							}
							else
							{
								if (ex is PdfException && ((PdfException)ex).GetCode() == 500)
								{
									if (format != null)
									{
										format[0] = (fromMemory ? 3 : 2);
									}
									return;
								}
							}
						}
					}
					if (!parsed)
					{
						try
						{
							CertList certList = new CertList();
							certList.LoadCertificates(data);
							if (format != null)
							{
								format[0] = (fromMemory ? CurveBrainpoolP192r1 : CurveBrainpoolP160r1);
							}
							StoreEntry entry = new StoreEntry();
							entry.List = certList;
							entry.Data = data;
							store.AddEntry(entry);
							if (log != null)
							{
								log.AppendText("Successfully parsed ASN.1 input data as P7B certificate.\r\n");
							}
							parsed = true;
						}
						catch (Exception ex)
						{
							if (log != null)
							{
								log.AppendText("Parsing ASN.1 input data as P7B certificate failed: " + PdfException.GetMessage(ex) + "\r\n");
							}
						}
					}
					if (!parsed)
					{
						try
						{
							BcfksData bcfksData = new BcfksData();
							bcfksData.LoadStore(data, password);
							if (format != null)
							{
								format[0] = (fromMemory ? BcfksText : BcfksBinary);
							}
							StoreEntry entry = new StoreEntry();
							entry.Set = bcfksData;
							entry.Data = data;
							store.AddEntry(entry);
							if (log != null)
							{
								log.AppendText("Successfully parsed ASN.1 input data as PFX certificate.\r\n");
							}
							parsed = true;
						}
						catch (Exception ex)
						{
							if (log != null)
							{
								log.AppendText("Parsing ASN.1 input data as BCFKS certificate failed: " + PdfException.GetMessage(ex) + "\r\n");
							}
						}
					}
				}
				// XML parse. If ParseXmlKeys throws, nothing from it reaches the store, because
				// entries are added only after it returns.
				if (!parsed)
				{
					try
					{
						ParseXmlKeys(text, certificates, keys);
						if (format != null)
						{
							format[0] = (fromMemory ? BrainpoolP512CurveId : BrainpoolP384CurveId);
						}
						for (int i = 0; i < certificates.Count; i++)
						{
							StoreEntry entry = new StoreEntry();
							entry.Certificate = (CertificateParser)certificates[i];
							entry.Data = StringUtil.ToPem(entry.Certificate.GetEncoded(), "CERTIFICATE");
							store.AddEntry(entry);
						}
						for (int i = 0; i < keys.Count; i++)
						{
							StoreEntry entry = new StoreEntry();
							entry.Key = (KeyStoreEntry)keys[i];
							entry.Data = StringUtil.ToBytes(ExportPkcs8(entry.Key));
							store.AddEntry(entry);
						}
						if (log != null)
						{
							log.AppendText("Successfully parsed ASCII input data as XML.\r\n");
						}
						parsed = true;
					}
					catch (Exception ex)
					{
						if (log != null)
						{
							log.AppendText("Parsing input data as XML failed: " + PdfException.GetMessage(ex) + "\r\n");
						}
					}
				}
				if (!parsed)
				{
					try
					{
						KeyStoreEntry ppkKey = new KeyStoreEntry();
						LoadPpkKey(ppkKey, text, password);
						if (format != null)
						{
							format[0] = (fromMemory ? CurveBrainpoolP320r1 : BrainpoolP256CurveId);
						}
						StoreEntry entry = new StoreEntry();
						entry.Key = ppkKey;
						entry.Data = StringUtil.ToBytes(ExportPkcs8(ppkKey));
						store.AddEntry(entry);
						if (log != null)
						{
							log.AppendText("Successfully parsed ASCII input data as PPK.\r\n");
						}
						parsed = true;
					}
					catch (Exception ex)
					{
						if (log != null)
						{
							log.AppendText("Parsing input data as PPK failed: " + PdfException.GetMessage(ex) + "\r\n");
						}
						// A failure whose message equals KeyPasswordError ends the load at once,
						// with the PPK format code set and no entry added.
						if (PdfException.GetMessage(ex).Equals(KeyPasswordError))
						{
							if (format != null)
							{
								format[0] = (fromMemory ? CurveBrainpoolP320r1 : BrainpoolP256CurveId);
							}
							if (log != null)
							{
								log.AppendText("Parsing PPK failed: " + KeyPasswordError + "\r\n");
							}
							return;
						}
					}
				}
				if (!parsed)
				{
					try
					{
						KeyStoreEntry jwkKey = new KeyStoreEntry();
						LoadJsonWebKey(jwkKey, text);
						if (format != null)
						{
							format[0] = (fromMemory ? CurveBrainpoolP192t1 : CurveBrainpoolP160t1);
						}
						StoreEntry entry = new StoreEntry();
						entry.Key = jwkKey;
						entry.Data = StringUtil.ToBytes(ExportPkcs8(jwkKey));
						store.AddEntry(entry);
						if (log != null)
						{
							log.AppendText("Successfully parsed ASCII input data as JWK.\r\n");
						}
						parsed = true;
					}
					catch (Exception ex)
					{
						if (log != null)
						{
							log.AppendText("Parsing input data as JWK failed: " + PdfException.GetMessage(ex) + "\r\n");
						}
					}
				}
				// Text starting with "ssh-" is split into lines, and each line becomes its own key
				// entry. A failing line stops the loop, lines already loaded stay in the store,
				// and parsed remains false.
				if (!parsed)
				{
					try
					{
						string[] lines = new string[] { text };
						if (text.StartsWith("ssh-", StringComparison.OrdinalIgnoreCase))
						{
							if (text.Contains("\n") || text.Contains("\r"))
							{
								text = text.Replace("\r\n", "\n").Replace("\r", "\n");
								lines = StringUtil.Split(text, "\n", true, false);
							}
						}
						for (int i = 0; i < lines.Length; i++)
						{
							text = lines[i];
							KeyStoreEntry sshKey = new KeyStoreEntry();
							LoadSshPublicKeyLine(sshKey, text);
							if (format != null)
							{
								format[0] = (fromMemory ? Secp256k1CurveId : CurveBrainpoolP224r1);
							}
							StoreEntry entry = new StoreEntry();
							entry.Key = sshKey;
							entry.Data = StringUtil.ToBytes(ExportPkcs8(sshKey));
							// The second space-separated field of the line, the encoded key blob,
							// is stored as the key's public key body.
							string[] fields = StringUtil.Split(text, " ", true, false);
							if (fields.Length >= 2)
							{
								entry.Key.SetPublicKeyPemBody(StringUtil.ToBytes(fields[1]));
							}
							store.AddEntry(entry);
							if (log != null)
							{
								log.AppendText("Successfully parsed ASCII input data as OpenSSH public key.\r\n");
							}
						}
						parsed = true;
					}
					catch (Exception ex)
					{
						if (log != null)
						{
							log.AppendText("Parsing input data as OpenSSH public key failed: " + PdfException.GetMessage(ex) + "\r\n");
						}
					}
				}
				if (!parsed)
				{
					try
					{
						KeyStoreEntry blobKey = new KeyStoreEntry();
						// The last attempt reads data as an SSH public key blob, which is the
						// decoded bytes when the text was base64.
						LoadSshPublicKeyBlob(blobKey, data);
						if (format != null)
						{
							format[0] = (fromMemory ? Secp256k1CurveId : CurveBrainpoolP224r1);
						}
						StoreEntry entry = new StoreEntry();
						entry.Key = blobKey;
						entry.Data = StringUtil.ToBytes(ExportPkcs8(blobKey));
						store.AddEntry(entry);
						if (log != null)
						{
							log.AppendText("Successfully parsed ASCII input data as SSH public key without header.\r\n");
						}
						parsed = true;
					}
					catch (Exception ex)
					{
						if (log != null)
						{
							log.AppendText("Parsing input data as SSH public key without header failed: " + PdfException.GetMessage(ex) + "\r\n");
						}
					}
				}
				// When every attempt fails, the store stays empty and nothing is thrown; only the
				// log records the failure.
				if (!parsed)
				{
					if (log != null)
					{
						log.AppendText("All attempts to parse the input data failed.\n");
					}
				}
			}
		}

		/// <summary>
		/// True when the text, ignoring surrounding and inner whitespace, is only base64 characters
		/// with at most two '=' at the end, and the character count is a nonzero multiple of 4. For
		/// example, "abcd efgh" counts 8 and passes, "abc" counts 3 and fails, and "ab==" counts 4
		/// and passes.
		/// </summary>
		public static bool IsBase64Input(string text)
		{
			int pos = 0;
			int length = text.Length;
			char current = ' ';
			pos = SkipWhitespace(text, pos);
			if (pos >= length)
			{
				return false;
			}
			int count = 0;
			while(pos < length)
			{
				current = text[pos];
				if (current == '/' || current == '+' || (current >= '0' && current <= '9') || (current >= 'a' && current <= 'z') || (current >= 'A' && current <= 'Z'))
				{
					pos++;
					count++;
					continue;
				}
				// Inner whitespace runs are skipped without being counted.
				if (current == ' ' || current == '\t' || current == '\r' || current == '\n')
				{
					while (pos < length && (current == ' ' || current == '\t' || current == '\r' || current == '\n'))
					{
						pos++;
						if (pos < length)
						{
							current = text[pos];
						}
					}
					continue;
				}
				// Padding ends the scan, so only whitespace may follow the one or two '='
				// characters.
				if (current == '=')
				{
					pos++;
					count++;
					if (pos < length && text[pos] == '=')
					{
						pos++;
						count++;
					}
				}
				else
				{
					return false;
				}
				break;
			}
			pos = SkipWhitespace(text, pos);
			if (pos >= length && count > 0 && count % 4 == 0)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Maps a format code to a display name. Paired codes are the two variants of one format;
		/// for example, LoadKeyInput reports 7 for PEM held in memory and 6 for PEM read from a
		/// file.
		/// </summary>
		public static string GetFormatName(int format)
		{
			switch (format)
			{
				case 0:
					return "User";

				case 1:
					return "Machine";

				case 2:
				case 3:
					return "PFX";

				case 4:
				case 5:
					return "JKS";

				case 6:
				case 7:
					return "PEM";

				case 8:
				case 9:
					return "Public Key";

				case 11:
				case 12:
					return "P7B";

				case 10:
				case 13:
					return "SSH Public Key";

				case 14:
				case 15:
					return "PPK";

				case 16:
				case 17:
					return "XML";

				case 18:
				case 19:
					return "JWK";

				case 21:
				case 22:
					return "BCFKS";

				case 99:
					return "Auto";

				// Codes with no case, such as 20, give "Unknown".
				default:
					return "Unknown";
			}
		}

		/// <summary>
		/// Splits text into certificates with SplitPemCertificates and passes them with target to
		/// StringUtil.CopyList.
		/// </summary>
		public static void AppendParsedItems(string text, IList<Certificate2> target)
		{
			List<Certificate2> items = SplitPemCertificates(text);
			StringUtil.CopyList<Certificate2>(target, items);
		}
	}
}
