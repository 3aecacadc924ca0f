/*
 * Translates spreadsheet formula text into a postfix byte stream of tokens, turns such streams
 * back into text, evaluates them against a worksheet, and walks them to list referenced cells or
 * to move references. Parse scans the text once, writing operands straight to an output list and
 * holding operators and markers on a byte stack until their precedence or a closing bracket
 * releases them; function arguments and sheet-qualified references are parsed by recursive calls.
 * Every walker steps over a token by its first byte and a fixed or length-prefixed payload, so all
 * of them must agree on these payload sizes. Sheet-qualified references add entries to the parent
 * workbook's _3DRefs list, and later lookups use the index stored in the token.
 */
namespace BELLAVAN.Spreadsheet
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.Text;

	/// <summary>
	/// Holds no instance state; every member is static, and each call works only on the strings,
	/// arrays and workbook objects passed in.
	/// </summary>
	internal class FormulaParser
	{
		public FormulaParser() { }
		/// <summary>
		/// Top-level entry point: parses with no enclosing function, so GetIDOfRef gives every
		/// reference the value-class offset of 64, and the argument count is discarded.
		/// </summary>
		public static byte[] StringToRPN(string Formula, ExcelWorksheet WSheet)
		{
			byte Count;
			return Parse(Formula, WSheet, null, out Count);
		}
		/// <summary>
		/// Func is the function whose argument list is being parsed, or null at top level. Its
		/// ParamClass, indexed by optionalParams, picks the class of each reference token. Count
		/// returns optionalParams: for a variable-argument function it starts at 1 and grows by one
		/// per separator, so "A1;B1;C1" yields 3; otherwise it counts only the separators.
		/// </summary>
		private static byte[] Parse(string Formula, ExcelWorksheet WSheet, Function Func, out byte Count)
		{
			// stack holds pending operator IDs plus two markers, 0x15 for an open bracket and 0x17
			// for an argument separator. list receives the output in postfix order.
			Stack<byte> stack = new Stack<byte>();
			List<byte> list = new List<byte>();
			string s = "";
			byte argCount;
			byte optionalParams = 0;
			//Decimal separator.
			Formula = CommaToSemicolon(Formula);
			// The en-US culture fixes '.' as the decimal separator regardless of the machine's
			// culture. That is why commas are converted to argument separators before parsing.
			CultureInfo ci = new CultureInfo("en-US", false);
			char DecimalSeparator = Convert.ToChar(ci.NumberFormat.NumberDecimalSeparator);
			if (Func != null)
			{
				if (Func.IsFuncVar)
					optionalParams = 1;
			}

			#region FormulaCycle
			for (int i = 0; i < Formula.Length; i++)
			{
				byte[] bytes;
				char ch = Formula[i];
				if (Functions.IsNumber(ch))
				{
					#region NUMBER

					// Digits and '.' extend the literal. The bound runs to Formula.Length so that
					// a number ending the text is taken whole. For "12.5+3" at i = 0 the scan
					// stops at '+', and s = "12.5".
					for (int j = (i + 1); j <= Formula.Length; j++)
					{
						if (j < Formula.Length)
						{
							ch = Formula[j];
							if (Functions.IsNumber(ch) || (ch == DecimalSeparator) || (j == Formula.Length))
								continue;
							s = Formula.Substring(i, (j - i));
							break;
						}
						else
						{
							s = Formula.Substring(i, (j - i));
							break;
						}
					}

					// An integer that fits Int16 becomes 0x1E plus two bytes, for example "300".
					// "40000" fails TryParse and is written as 0x1F plus an 8-byte double. Decimal
					// text such as "12.5" falls to the IsDouble branch and is also written as
					// 0x1F.
					if (Functions.IsNumber(s))
					{
						short s_num;
						bool fShort = Int16.TryParse(s, out s_num);
						if (fShort)
						{
							list.Add(0x1E);
							AddBytes(ref list, s_num);
						}
						else
						{
							list.Add(0x1F);
							AddBytes(ref list, Convert.ToDouble(s, ci));
						}
					}
					else
						if (Functions.IsDouble(s))
						{
							list.Add(0x1F);
							AddBytes(ref list, Convert.ToDouble(s, ci));
						}
						else
						{
							// Text that neither check accepts stops the parse with a
							// FormulaException; the assert only fires in debug builds.
							Debug.Assert(false, "Error in the FormulaParser.Parse. Compare function ( Functions.IsNumber(parsed string) ).");
							throw new FormulaException("Error in the formula string.");
						}
					// Leaves i on the literal's last character, so the loop's i++ moves to the
					// character after it.
					i += (s.Length - 1);
					if (stack.Count > 0)
					{
						if (stack.Peek().ToString() == "_-")
						{
							list.Add(0x13);
							stack.Pop();
						}
						if (stack.Peek().ToString() == "_+")
						{
							list.Add(0x12);
							stack.Pop();
						}
					}
					#endregion
				}
				else if (ch == ';')
				{
					// Flushes the finished argument's operators, stopping at the previous
					// separator marker or open bracket, so they are written before the next
					// argument starts. The 0x17 pushed afterwards keeps the next argument's flush
					// from reaching into this one.
					SetOrerators(ref stack, ref list);
					optionalParams++;
					stack.Push(0x17);
				}
				else if (Functions.IsOperator(ch))
				{
					#region OPERATOR

					// A comparison operator takes a second character when the next one is '<', '>'
					// or '=', giving forms such as "<=" and "<>". A character must follow it in
					// the text.
					if (ch == '<' || ch == '>' || ch == '=')
					{
						if (Formula[i + 1] == '>' || Formula[i + 1] == '<' || Formula[i + 1] == '=')
							s = Formula.Substring(i, 2);
						else
							s = Convert.ToString(ch, ci);
						// Comparison operators first flush everything down to the nearest marker,
						// so they bind loosest. For "A1+1<B1", the '+' is written before '<' is
						// pushed.
						SetOrerators(ref stack, ref list);
						stack.Push(Functions.GetOperatorID(s));
						i += (s.Length - 1);
					}
					else
					{
						s = Formula.Substring(i, 1);
						i += (s.Length - 1);

						if (ch == '%')
						{
							// A percent sign after ')' waits on the stack until the next flush.
							// After a plain operand it goes straight to output, because postfix
							// order already puts it after its operand: "5%" gives 0x1E 05 00 0x14.
							if (Formula[i - 1] == ')')
								stack.Push(Functions.GetOperatorID(s));
							else
								list.Add(0x14);
						}
						else
						{
							if (ch == '-' || ch == '+')
								if (i > 0)
								{
									// '+' and '-' become unary ("_+"/"_-") at the start of the
									// text, or after '(', ';', ':' or any operator other than ')'
									// and '%'. In "2*-3" the minus follows '*' and is unary; in
									// "(1)-3" it follows ')' and stays binary.
									if ((Formula[i - 1] == '(') || (Formula[i - 1] == ';') || (Formula[i - 1] == ':') || (Functions.IsOperator(Formula[(i - 1)]) && Formula[i - 1] != ')' && Formula[i - 1] != '%'))
									{
										if (ch == '-')
											s = "_-";
										else
											s = "_+";
									}
								}
								else
									if (ch == '-')
										s = "_-";
									else
										s = "_+";

							// A closing bracket pops operators through the matching open-bracket
							// marker; with Closing set, SetOrerators writes that 0x15 itself as
							// the bracket token.
							if (ch == ')')
								SetOrerators(ref stack, ref list, true);
							else
							{
								// A binary operator first releases stack operators that bind at
								// least as tightly, which gives left-to-right order. Unary
								// operators skip this and are pushed at once. For "1-2*3+4",
								// reaching '+' pops '*' and then '-', giving 1 2 3 * - before 4 +.
								if (s[0] != '_')
									while (GetPriorityOfOperator(Functions.GetOperatorID(s), stack) != -1)
										list.Add(stack.Pop());
								stack.Push(Functions.GetOperatorID(s));
							}
						}
					}
					#endregion
				}
				else if (ch == '\"')
				{
					#region STRING
					//Find the end of string.
					for (int j2 = (i + 1); j2 < Formula.Length; j2++)
						if (Formula[j2] == '\"')
						{
							// s becomes the text between this quote and the next one, so a string
							// ends at its first inner quote.
							s = Formula.Substring(i + 1, j2 - i - 1);
							break;
						}

					// A string token is 0x17, a 2-byte length, then one Latin-1 byte per
					// character. Here 0x17 goes to the output list; the 0x17 on the operator stack
					// is the separator marker, a separate use.
					list.Add(0x17);
					// One byte a character, as a BIFF8 compressed string holds it.
					Encoding latin1 = Encoding.GetEncoding("iso-8859-1");
					byte[] chars = latin1.GetBytes(s);
					AddBytes(ref list, (Int16)chars.Length);
					for (int j3 = 0; j3 < chars.Length; j3++)
						list.Add(chars[j3]);
					// Moves i onto the closing quote. For "\"ab\"" at i = 0, s = "ab" and i
					// becomes 3.
					i += s.Length + 1;
					#endregion
				}
				else if (ch == '(')
					stack.Push(0x15);
				else if (ch == '#' && Formula.Substring(i, 5) == "#REF!")
				{
					#region REFERENCE ON MISSING SPREADSHEET
					char LeftCh = '\0',
						 RightCh = '\0';
					if (i > 0)
						LeftCh = Formula[i - 1];
					if (i + 5 < Formula.Length)
						RightCh = Formula[i + 5];
					if (RightCh == ':')
						list.AddRange(GetIDOfRefErr(Func, optionalParams, true, LeftCh, RightCh));
					else
						list.AddRange(GetIDOfRefErr(Func, optionalParams, false, LeftCh, RightCh));
					i += 4;
					#endregion
				}
				else if (ch == '\'')
				{
					#region '3D REF'
					#region defining indexes of worksheet boundaries
					// A quoted sheet span such as 'S1:S3' is checked name by name against the
					// workbook. A Supbook entry is added first, then a RefStructures entry that
					// refers to it; the token keeps the second index.
					short indRef = 0;         //index of ref in ExternSheet list
					byte indFirstSheet,       //index of first worksheet in worksheet collection
						 indLastSheet;        //index of last worksheet in worksheet collection
					string[] names;           //Worksheet names on the ends of a boundary
					for (int j = (i + 1); j < Formula.Length; j++)
					{
						if (Formula[j] == '\'')
						{
							s = Formula.Substring(i + 1, j - i - 1);
							names = s.Split(new char[] { ':' });//One or two
							for (int k = 0; k < names.Length; k++)
								if (!Functions.IsWorsheetName(names[k], WSheet))
									throw new Exception("Error in the formula string.");
							indRef = (Int16)WSheet.ParentWbook._3DRefs.Add(new Supbook(WSheet.ParentWbook.Worksheets.Count));
							indFirstSheet = (byte)WSheet.ParentWbook.Worksheets.GetIndex(names[0]);
							indLastSheet = 0;
							// The last name wins, so a single name gives the same first and last
							// sheet index.
							for (int k = 0; k < names.Length; k++)
								//one or two		
								indLastSheet = (byte)WSheet.ParentWbook.Worksheets.GetIndex(names[k]);
							indRef = (Int16)WSheet.ParentWbook._3DRefs.Add(new RefStructures(indRef, indFirstSheet, indLastSheet));
							// Moves i past the closing quote onto the '!' that is expected to
							// follow it.
							i += s.Length + 2;
							break;
						}
					}
					#endregion
					// Finds the first column letter or '$' after the sheet part and collects the
					// reference text, including ':' for areas. This text is parsed on its own,
					// with the same Func so its class matches the argument position, and
					// GetIDOf3DRef turns the resulting 2D token into its 3D form carrying indRef.
					for (int j = (i + 1); j < Formula.Length; j++)
					{
						ch = Formula[j];
						if ((ch >= 'A' && ch <= 'Z') || ch == '$')
						{
							for (int k = (j + 1); k < Formula.Length; k++)
							{
								char ch2 = Formula[k];
								if (!(Functions.IsNumber(ch2) || ch2 == ':' || (ch2 >= 'A' && ch2 <= 'Z') || ch2 == '$'))
								{
									s = Formula.Substring(j, k - j);
									break;
								}
								else
									if (k == Formula.Length - 1)
									{
										s = Formula.Substring(j, k - j + 1);
										break;
									}
							}
							bytes = Parse(s, WSheet, Func, out argCount);
							bytes = GetIDOf3DRef(bytes, indRef);
							foreach (var b in bytes)
								list.Add(b);
							i += s.Length;
							break;
						}
					}
					#endregion
				}
				else if (((ch >= 'A' && ch <= 'Z') || ch == '$') || ((ch >= 'a') && (ch <= 'z')))
				{
					#region FUNCTION OR REFERENCE

					// An identifier is made of letters, digits, '$' and '.'; the scan runs to the
					// end of the text when nothing else stops it.
					for (int j = (i + 1); j < Formula.Length; j++)
					{
						char ch2 = Formula[j];
						if (!((ch2 >= '0' && ch2 <= '9') || (ch2 >= 'A' && ch2 <= 'Z') || ch2 == '$' ||
							(ch2 >= 'a' && ch2 <= 'z') || ch2 == '.'))
						{
							s = Formula.Substring(i, j - i);
							break;
						}
						else
							if (j == Formula.Length - 1)
							{
								s = Formula.Substring(i, j - i + 1);
								break;
							}
					}
					char CharAfter = '\0';
					if (i + s.Length < Formula.Length)
						CharAfter = Formula[i + s.Length];
					// Counts as a function call only when the name is known and '(' follows
					// immediately. Otherwise the name is tried as a boolean, then as a sheet name,
					// then as a cell reference or defined name.
					if ((Functions.IsFunction(s) & CharAfter == '('))//IS FUNCTION
					{
						//Function IF(condition;then[;else])

						if (s.ToUpper() == Functions.GetFunction(1).LocalName | s.ToUpper() == Functions.GetFunction(1).Name)
						{//if
							// i + 2 is the position of '(' after the two-letter IF name. The
							// argument text is then split at top-level ';' or ',' that is outside
							// quotes and outside nested brackets, tracked with cnt.
							string Arguments = FunctionArguments(Formula, i + 2);
							//must be 2 or 3 parameters
							byte cnt = 0;
							int CutPos = 0;
							List<string> IfArgs = new List<string>();
							bool WithinQuotes = false;
							for (int j = 0; j <= Arguments.Length; j++)
							{
								if (j == Arguments.Length)
								{
									IfArgs.Add(Arguments.Substring(CutPos, (j - CutPos)));
									break;
								}
								if (Arguments[j] == '\"')
									WithinQuotes = !WithinQuotes;
								if (WithinQuotes)
									continue;
								if (Arguments[j] == '(')
									cnt++;
								if (Arguments[j] == ')')
									cnt--;
								if (Arguments[j] == ';' || Arguments[j] == ',')
								{
									if (cnt == 0)
									{
										IfArgs.Add(Arguments.Substring(CutPos, (j - CutPos)));
										CutPos = j + 1;
									}
								}
							}
							// Each IF argument is parsed on its own, with a FunctionIF context for
							// its reference classes. An IF with fewer than two arguments makes
							// IfArgs[1] throw.
							byte[] condition = Parse(IfArgs[0], WSheet, new FunctionIF(Functions.LocId), out argCount);
							byte[] then = Parse(IfArgs[1], WSheet, new FunctionIF(Functions.LocId), out argCount);
							byte[] _else = new byte[0];
							if (IfArgs.Count == 3)
								_else = Parse(IfArgs[2], WSheet, new FunctionIF(Functions.LocId), out argCount);

							for (int z = 0; z < condition.Length; z++)
								list.Add(condition[z]);

							#region ADD tIF

							// Output layout: condition, 0x19 0x02 with offset then.Length+4,
							// then-part, 0x19 0x08 with its offset, and for three arguments the
							// else-part followed by 0x19 0x08 with 3. With a 3-byte then-part the
							// first offset is 7; with a 3-byte else-part the second is 10.
							list.Add(0x19);
							list.Add(0x2);
							//Here we can get value that less 2**16
							AddBytes(ref list, (Int16)(then.Length + 4));
							for (int z = 0; z < then.Length; z++)
								list.Add(then[z]);

							list.Add(0x19);
							list.Add(0x8);
							//Here we can get value that less 2**16
							if (IfArgs.Count == 3)
								AddBytes(ref list, (Int16)(_else.Length + 7));
							else
								AddBytes(ref list, (Int16)(_else.Length + 3));

							if (IfArgs.Count == 3)
							{
								for (int z = 0; z < _else.Length; z++)
									list.Add(_else[z]);

								list.Add(0x19);
								list.Add(0x8);
								//Here we can get value that less 2**16
								AddBytes(ref list, (Int16)0x3);
							}

							#endregion

							// Closes the IF with a variable-argument function token: 0x22, the
							// argument count (2 or 3), then function ID 1 as two bytes.
							list.Add(0x22);
							list.Add((byte)IfArgs.Count);
							list.Add(0x1);
							list.Add(0x0);

							// Moves i onto the closing bracket: "IF(" is three characters before
							// the arguments. For "IF(1;2)" at i = 0, Arguments is "1;2" and i
							// becomes 6.
							i += Arguments.Length + 3;
							continue;
						}
						else
						{
							string Arguments = FunctionArguments(Formula, i + s.Length);
							// The arguments are parsed recursively, with this function as context
							// so each reference gets the class its parameter position needs;
							// argCount comes back as the number of arguments.
							list.AddRange(Parse(Arguments, WSheet, Functions.GetFunction(s), out argCount));

							// SUM (function 4) with exactly one argument is written as 0x19 0x10 0
							// 0 instead of a function token. Calculate and RPNToInfN recognise
							// this form.
							if ((s.ToUpper() == Functions.GetFunction(4).LocalName ||
								s.ToUpper() == Functions.GetFunction(4).Name) && argCount == 1)
							{
								//SUM with one argument is written as tAttrSum
								list.Add(0x19);
								list.Add(0x10);
								list.Add(0x0);
								list.Add(0x0);
							}
							else
							{
								// Otherwise the token is the function token from GetIDOfRetFunc,
								// then the argument count when the function is variable, then the
								// 2-byte ID. For example, a variable function of value class with
								// 3 arguments gives 0x42, 3, then the ID.
								list.Add(GetIDOfRetFunc(Functions.GetFunction(s)));
								if (Functions.GetFunction(s).IsFuncVar)
									list.Add(argCount);
								AddBytes(ref list, Functions.GetFunction(s).ID);
							}
							// Leaves i on the closing bracket: for "SUM(A1)" at i = 0, 3 + 2 + 1 =
							// 6.
							i += s.Length + Arguments.Length + 1;
						}
					}
					else
					{
						if (Functions.IsBool(s))//IS BOOL
						{
							// Boolean token 0x1D plus one byte: 0 when FunctionsList[35]
							// recognises the name (FALSE), 1 for any other boolean.
							list.Add(0x1D);
							//FALSE - 0, TRUE - 1
							if (Functions.FunctionsList[35].HasName(s))
								list.Add(0x0);
							else
								list.Add(0x1);
							i += s.Length - 1;
						}
						else
							if (Functions.IsWorsheetName(s, WSheet)) //IS 3D REF
							{
								#region 3D REF
								#region defining indexes of worksheet boundaries
								short indRef;                       //index of ref in ExternSheet list
								byte indFirstSheet,              //index of first worksheet in worksheet collection
									 indLastSheet;               //index of last worksheet in worksheet collection
								string[] names;                      //Worksheet names on the ends of a boundary
								indRef = 0;
								names = s.Split(new char[] { ':' });
								for (int j = 0; j < names.Length; j++)
									if (!Functions.IsWorsheetName(names[j], WSheet))
										throw new Exception("Error in the formula string.");
								indRef = (Int16)WSheet.ParentWbook._3DRefs.Add(new Supbook(WSheet.ParentWbook.Worksheets.Count));
								indFirstSheet = (byte)WSheet.ParentWbook.Worksheets.GetIndex(names[0]);
								indLastSheet = 0;
								for (int j = 0; j < names.Length; j++)
									indLastSheet = (byte)WSheet.ParentWbook.Worksheets.GetIndex(names[j]);
								indRef = (Int16)WSheet.ParentWbook._3DRefs.Add(new RefStructures(indRef, indFirstSheet, indLastSheet));

								// Puts i on the character right after the sheet name, normally
								// '!', so the scan below starts at the reference.
								i = i + s.Length;
								#endregion

								for (int j = (i + 1); j < Formula.Length; j++)
								{
									ch = Formula[j];
									if ((ch >= 'A' && ch <= 'Z') || ch == '$' || (ch >= 'a' && ch <= 'z'))
									{
										for (int k = (j + 1); k < Formula.Length; k++)
										{
											char ch2 = Formula[k];
											if (!((Functions.IsNumber(ch2)) || (ch2 >= 'A' && ch2 <= 'Z') || ch2 == '$' || ch2 == ':' || (ch2 >= 'a' && ch2 <= 'z') || ch2 == '.'))
											{
												s = Formula.Substring(j, k - j);
												break;
											}
											else
												if (k == Formula.Length - 1)
												{
													s = Formula.Substring(j, k - j + 1);
													break;
												}
										}
										bytes = Parse(s, WSheet, Func, out argCount);
										bytes = GetIDOf3DRef(bytes, indRef);
										list.AddRange(bytes);
										i += s.Length;
										break;
									}
								}

								#endregion
							}
							else
							{
								#region REF
								char LeftChar = '\0';
								char RightChar = '\0';
								// When ':' follows, s is widened up to the next bracket, ';' or
								// ',' (or the end of the text), so that "A1:B2" is taken as one
								// area.
								if (Formula.Length > i + s.Length)
									if (Formula[i + s.Length] == ':')
									{
										if (i - 1 > 0)
											LeftChar = Formula[i - 1];
										for (int j = i + s.Length; j < Formula.Length; j++)
										{
											char ch2 = Formula[j];
											if (ch2 == '(' || ch2 == ')' || ch2 == ';' || ch2 == ',')
											{
												s = Formula.Substring(i, j - i);
												break;
											}
											else
												if (j == Formula.Length - 1)
												{
													s = Formula.Substring(i, j - i + 1);
													break;
												}
										}
										if (Formula.Length < i + s.Length)
											RightChar = Formula[i + s.Length];
									}
									else
									{
										if (i - 1 > 0)
											LeftChar = Formula[i - 1];
										RightChar = Formula[i + s.Length];
									}
								else
									if (i - 1 > 0)
										LeftChar = Formula[i - 1];
								// Flag bytes start at 0xC0 (row and column relative, per
								// ShiftRelative). A leading '$' keeps only 0x80; a later '$' keeps
								// only 0x40. "$A$1" gives 0x00, "A$1" gives 0x40, "$A1" gives
								// 0x80.
								int[] infnHigh = new int[] { 0xC0, 0xC0 };
								string[] cells = s.Split(new char[] { ':' });
								bool isDefineName = false;
								// A two-part reference where either end is a defined name starts
								// with a type-9 token plus class, then the bytes 0x0B 0x00.
								// RPNToString and Calculate step past these three bytes before
								// reading the two end operands.
								if (cells.Length == 2)
								{
									if (WSheet.ParentWbook.defineCellNameList.HasCellName(cells[0]) ||
										WSheet.ParentWbook.defineCellNameList.HasCellName(cells[1]))
									{
										list.Add(GetIDOfRef(Func, optionalParams, 9, LeftChar, RightChar));
										list.Add(0x0B);
										list.Add(0x0);
										isDefineName = true;
									}
								}
								// Resolves each end: a defined name to its top-left address,
								// anything else to its indices after stripping '$'. Masks are
								// recorded only for the plain ends.
								ExcelCellAddress[] cellAddrs = new ExcelCellAddress[cells.Length];
								for (int j2 = 0; j2 < cells.Length; j2++)
								{
									if (WSheet.ParentWbook.defineCellNameList.HasCellName(cells[j2]))
									{
										cellAddrs[j2] = WSheet.ParentWbook.defineCellNameList.GetCellName(cells[j2]).topLeft;
										isDefineName = true;
									}
									else
									{
										#region save masks

										//Defining masks
										if (cells[j2][0] == '$')
											infnHigh[j2] = infnHigh[j2] & 0x80;
										for (int j3 = 1; j3 < cells[j2].Length; j3++)
											if (cells[j2][j3] == '$')
												infnHigh[j2] = infnHigh[j2] & 0x40;
										//Row and col without $
										cells[j2] = cells[j2].Replace("$", "");


										#endregion
										cellAddrs[j2] = ExcelCellCollection.GetSimpleIndex(cells[j2], WSheet.WorksheetNumber);
									}
								}

								//adding ref
								if (cells.Length == 2 && !isDefineName)
								{
									list.Add(GetIDOfRef(Func, optionalParams, 5, LeftChar, RightChar));
									AddBytes(ref list, System.Convert.ToInt16(cellAddrs[0].RowIndex));
								}
								else if (WSheet.ParentWbook.defineCellNameList.HasCellName(cells[0]))
								{
									list.Add(GetIDOfRef(Func, optionalParams, 3, LeftChar, RightChar));
									AddBytes(ref list, System.Convert.ToInt16(WSheet.ParentWbook.defineCellNameList.GetIndex(cells[0])));
									list.Add(0x0);
									list.Add(0x0);
								}
								else
								{
									// Single cell: token, 2-byte row, then, at the lines further
									// down, column and flags. At top level "B3" gives 0x44 02 00
									// 01 C0.
									list.Add(GetIDOfRef(Func, optionalParams, 4, LeftChar, RightChar));
									AddBytes(ref list, System.Convert.ToInt16(cellAddrs[0].RowIndex));
								}

								if (cells.Length == 2)
								{
									if (!isDefineName)
									{
										AddBytes(ref list, System.Convert.ToInt16(cellAddrs[1].RowIndex));
										list.Add(((byte)(cellAddrs[0].ColumnIndex)));
										list.Add((byte)infnHigh[0]);
										list.Add((byte)(cellAddrs[1].ColumnIndex));
										list.Add((byte)infnHigh[1]);
									}
									else if (WSheet.ParentWbook.defineCellNameList.HasCellName(cells[1]))
									{
										list.Add(GetIDOfRef(Func, optionalParams, 3, LeftChar, RightChar));
										AddBytes(ref list, System.Convert.ToInt16(WSheet.ParentWbook.defineCellNameList.GetIndex(cells[1])));
										list.Add(0x0);
										list.Add(0x0);
									}
									else
									{
										if (!isDefineName)
										{
											list.Add(((byte)(cellAddrs[0].ColumnIndex)));
											list.Add((byte)infnHigh[0]);
										}
										list.Add(GetIDOfRef(Func, optionalParams, 4, LeftChar, RightChar));
										AddBytes(ref list, System.Convert.ToInt16(cellAddrs[1].RowIndex));
										list.Add(((byte)(cellAddrs[1].ColumnIndex)));
										list.Add((byte)infnHigh[1]);
									}
									// Closes the sequence begun by the type-9 token; readers skip
									// this byte after the two end operands.
									if (isDefineName)
										list.Add(0x11);
								}
								else
									if (!isDefineName)
									{
										list.Add(((byte)(cellAddrs[0].ColumnIndex)));
										list.Add((byte)infnHigh[0]);
									}
								// Leaves i on the reference's last character.
								i = i + s.Length - 1;
								#endregion
							}
						if (stack.Count > 0)
							if (stack.Peek().ToString() == "_+")
							{
								list.Add(0x12);
								stack.Pop();
							}
							else
								if (stack.Peek().ToString() == "_-")
								{
									list.Add(0x13);
									stack.Pop();
								}
					}
					#endregion
				}
			}
			#endregion
			// Flushes the remaining operators at the end of the text. The flush stops at an
			// unclosed open-bracket marker.
			if (stack.Count > 0)
				SetOrerators(ref stack, ref list);
			Count = optionalParams;
			return list.ToArray();
		}

		/// <summary>
		/// Returns a copy in which an area whose first row is stored as -1 starts at row 0 instead.
		/// For 3D areas, both flag bytes are also set to 0x40.
		/// </summary>
		public static byte[] RemoveNegativeIndex(byte[] RPN)
		{
			List<byte> RPNModifing = new List<byte>(RPN);
			// Each case moves i to the last byte of the token's payload, so the loop's i++ lands
			// on the next token. A string moves by its stored length plus the two length bytes.
			for (int i = 0; i < RPNModifing.Count; i++)
			{
				byte id = RPNModifing[i];
				short[] Data;
				switch (id)
				{
					#region for RemoveNegativeIndex

					case 0x17:
						i = i + BitConverter.ToUInt16((RPNModifing.GetRange(i + 1, 2)).ToArray(), 0) + 2;
						break;

					case 0x19:
					case 0x22:
					case 0x42:
					case 0x62:
						i = i + 3;
						break;
					case 0x1e:
					case 0x21:
					case 0x41:
					case 0x61:
						i = i + 2;
						break;
					case 0x1F:
					case 0x2D:
					case 0x4D:
					case 0x6D:
						i = i + 8;
						break;
					case 0x24:
					case 0x44:
					case 0x64:
						i = i + 4;
						break;

					case 0x25:
					case 0x45:
					case 0x65:
						Data = new short[2];
						Data[0] = BitConverter.ToInt16((RPNModifing.GetRange(i + 1, 2)).ToArray(), 0);
						Data[1] = BitConverter.ToInt16((RPNModifing.GetRange(i + 3, 2)).ToArray(), 0);
						// Bytes FF FF read as Int16 give -1, so such a first row is rewritten as
						// 00 00.
						if (Data[0] == -1)
						{
							RPNModifing[i + 1] = 0x00;
							RPNModifing[i + 2] = 0x00;
						}
						i = i + 8;
						break;

					case 0x3A:
					case 0x5A:
					case 0x7A:
						i = i + 6;
						break;

					case 0x3B:
					case 0x5B:
					case 0x7B:
						Data = new short[2];
						Data[0] = BitConverter.ToInt16((RPNModifing.GetRange(i + 3, 2)).ToArray(), 0);
						Data[1] = BitConverter.ToInt16((RPNModifing.GetRange(i + 5, 2)).ToArray(), 0);
						if (Data[0] == -1)
						{
							RPNModifing[i + 3] = 0x00;
							RPNModifing[i + 4] = 0x00;
							RPNModifing[i + 8] = 0x40;
							RPNModifing[i + 10] = 0x40;
						}
						i = i + 10;
						break;

					#endregion
				}
			}
			return RPNModifing.ToArray();
		}
		/// <summary>
		/// First reorders the postfix tokens into infix order with RPNToInfN, then writes each
		/// token as text. 0xFE and 0xFF, inserted by that reordering, print as '(' and ';', and
		/// 0x15 prints as ')'.
		/// </summary>
		public static string RPNToString(byte[] RPN, ExcelWorkbook Workbook)
		{
			string strRet = "";

			byte[] bytesInf;
			bytesInf = RPNToInfN(RPN);

			for (int k = 0; k < bytesInf.Length; k++)
			{
				switch (bytesInf[k])
				{
					#region for RPN->String

					case 0x03:
						strRet = strRet + '+';
						break;
					case 0x04:
						strRet = strRet + '-';
						break;
					case 0x05:
						strRet = strRet + '*';
						break;
					case 0x06:
						strRet = strRet + '/';
						break;
					case 0x07:
						strRet = strRet + '^';
						break;
					case 0x08:
						strRet = strRet + '&';
						break;
					case 0x09:
						strRet = strRet + '<';
						break;
					case 0x0A:
						strRet = strRet + "<=";
						break;
					case 0x0B:
						strRet = strRet + '=';
						break;
					case 0x0C:
						strRet = strRet + ">=";
						break;
					case 0x0D:
						strRet = strRet + '>';
						break;
					case 0x0E:
						strRet = strRet + "<>";
						break;
					case 0x12:
						strRet = strRet + '+';
						break;
					case 0x13:
						strRet = strRet + '-';
						break;
					case 0x14:
						strRet = strRet + '%';
						break;
					case 0x15:
						strRet = strRet + ')';
						break;
					case 0x17:
						int StrLen;
						// Each stored byte is turned straight into a char, which reverses the
						// Latin-1 encoding Parse used.
						StrLen = BitConverter.ToUInt16(bytesInf, k + 1);
						strRet = strRet + "\"";
						for (int i = 0; i < StrLen; i++)
							strRet = strRet + (char)(bytesInf[k + 3 + i]);
						strRet = strRet + "\"";
						k = k + StrLen + 2;
						break;
					case 0x19:
						// Of the 0x19 tokens, only the one-argument SUM form prints a name; the
						// others, such as the IF jumps, print nothing and skip one extra byte.
						if (bytesInf[k + 1] == 0x10)
							strRet = strRet + "SUM";
						k = k + 1;
						break;
					case 0x1e:
						Int16 ind;
						ind = BitConverter.ToInt16(bytesInf, k + 1);
						strRet = strRet + ind;
						k = k + 2;
						break;
					case 0x1f:
						Double d;
						d = BitConverter.ToDouble(bytesInf, k + 1);
						strRet = strRet + d.ToString(new CultureInfo("en-US", false));
						k = k + 8;
						break;
					case 0x1d:
						if (bytesInf[k + 1] == 0x1)
							strRet = strRet + "TRUE";
						else
							strRet = strRet + "FALSE";
						k = k + 1;
						break;
					case 0x21:
					case 0x41:
					case 0x61:
						Int16 idInt16 = BitConverter.ToInt16(bytesInf, k + 1);
						strRet = strRet + Functions.GetFunction(idInt16).Name;
						k += 2;
						break;
					case 0x22:
					case 0x42:
					case 0x62:
						// A variable function stores its argument count at k + 1, so the ID sits
						// one byte further on than in the fixed form.
						Int16 FcInd = BitConverter.ToInt16(bytesInf, k + 2);
						strRet = strRet + Functions.GetFunction(FcInd).Name;
						k += 3;
						break;
					case 0x23:
					case 0x43:
					case 0x63:
						strRet = strRet + Workbook.defineCellNameList.GetCellName(BitConverter.ToInt16(bytesInf, k + 1)).name;
						k += 3;
						break;

					case 0x24:
					case 0x44:
					case 0x64:
						Int16[] Ref = new Int16[2];
						// Indices are stored from 0 and printed from 1. A flag of 0x80 or 0 puts
						// '$' before the column; 0x40 or 0 puts '$' before the row. Row 2, column
						// 1, flag 0x40 prints "B$3".
						Ref[0] = BitConverter.ToInt16(bytesInf, k + 1);
						Ref[1] = bytesInf[k + 3];
						if (Ref[0] < 0 || Ref[1] < 0)
							strRet = strRet + "#REF!";
						else
						{
							if (bytesInf[k + 4] == 0x80 || bytesInf[k + 4] == 0x0)
								strRet = strRet + "$";
							strRet = strRet + ExcelColumn.ColumnIndexToName(Ref[1] + 1);
							if (bytesInf[k + 4] == 0x40 || bytesInf[k + 4] == 0x0)
								strRet = strRet + "$";
							strRet = strRet + (Ref[0] + 1);
						}
						k += 4;
						break;

					case 0x25:
					case 0x45:
					case 0x65:
						Int16[] Area = new Int16[4];
						// Payload order is first row, last row, first column, its flags, last
						// column, its flags, which matches what Parse writes for a plain area.
						Area[0] = BitConverter.ToInt16(bytesInf, k + 1);
						Area[1] = bytesInf[k + 5];
						Area[2] = BitConverter.ToInt16(bytesInf, k + 3);
						Area[3] = bytesInf[k + 7];

						if (Area[0] < 0 || Area[1] < 0 || Area[2] < 0 || Area[3] < 0)
							strRet = strRet + "#REF!";
						else
						{
							if (bytesInf[k + 6] == 0x80 || bytesInf[k + 6] == 0x0)
								strRet = strRet + "$";
							strRet = strRet + ExcelColumn.ColumnIndexToName(Area[1] + 1);
							if (Area[0] > -1)
							{
								if (bytesInf[k + 6] == 0x40 || bytesInf[k + 6] == 0x0)
									strRet = strRet + "$";
								strRet = strRet + (Area[0] + 1);
							}
							strRet = strRet + ':';
							if (bytesInf[k + 8] == 0x80 || bytesInf[k + 8] == 0x0)
								strRet = strRet + "$";
							strRet = strRet + ExcelColumn.ColumnIndexToName(Area[3] + 1);
							if (Area[2] > -1)
							{
								if (bytesInf[k + 8] == 0x40 || bytesInf[k + 8] == 0x0)
									strRet = strRet + "$";
								strRet = strRet + (Area[2] + 1);
							}
						}
						k += 8;
						break;

					case 0x29:
					case 0x49:
					case 0x69:

						// Skips the token and its two bytes, then prints two 5-byte end operands
						// joined by ':'. After the second one, k points at the closing byte, which
						// the outer k++ skips.
						k += 3;
						for (int l = 0; l < 2; l++)
						{
							switch (bytesInf[k])
							{
								case 0x23:
								case 0x43:
								case 0x63:
									strRet = strRet + Workbook.defineCellNameList.GetCellName(BitConverter.ToInt16(bytesInf, k + 1)).name;
									break;

								case 0x24:
								case 0x44:
								case 0x64:
									Ref = new Int16[2];
									Ref[0] = BitConverter.ToInt16(bytesInf, k + 1);
									Ref[1] = bytesInf[k + 3];
									if (Ref[1] > -1 && Ref[0] > -1)
									{
										if (bytesInf[k + 4] == 0x80 || bytesInf[k + 4] == 0x0)
											strRet = strRet + "$";
										strRet = strRet + ExcelColumn.ColumnIndexToName(Ref[1] + 1);
										if (bytesInf[k + 4] == 0x40 || bytesInf[k + 4] == 0x0)
											strRet = strRet + "$";
										strRet = strRet + (Ref[0] + 1);
									}
									else
										strRet = strRet + "#REF!";
									break;

								default:
									strRet = strRet + "#REF!";
									break;
							}
							if (l == 0)
								strRet = strRet + ':';
							k += 5;
						}
						break;

					case 0x2A:
					case 0x4A:
					case 0x6A:
						strRet = strRet + "#REF!";
						k += 4;
						break;

					case 0x2B:
					case 0x4B:
					case 0x6B:
						strRet = strRet + "#REF!:#REF!";
						k += 8;
						break;

					case 0x3A:
					case 0x5A:
					case 0x7A:
						Int16[] nRef = new Int16[3];
						// The sheet is looked up through the _3DRefs entry whose index is stored
						// in the token; only the first sheet of the span is named.
						nRef[0] = Workbook._3DRefs.GetExternSheet(bytesInf[k + 1]).IndFirstSheet;
						nRef[1] = BitConverter.ToInt16(bytesInf, k + 3);
						nRef[2] = bytesInf[k + 5];

						strRet = strRet + "'" + Workbook.Worksheets[nRef[0]].Name + "'!";
						if (nRef[0] < 0 || nRef[1] < 0 || nRef[2] < 0)
							strRet = strRet + "#REF!";
						else
						{
							if (bytesInf[k + 6] == 0x80 || bytesInf[k + 6] == 0x0)
								strRet = strRet + "$";
							strRet = strRet + ExcelColumn.ColumnIndexToName(nRef[2] + 1);
							if (bytesInf[k + 6] == 0x40 || bytesInf[k + 6] == 0x0)
								strRet = strRet + "$";
							strRet = strRet + (nRef[1] + 1);
						}

						k = k + 6;
						break;

					case 0x3B:
					case 0x5B:
					case 0x7B:

						Int16[] nArea = new Int16[6];
						// Both sheet ends are read, but the text names only the first sheet,
						// before the area's corners.
						nArea[0] = Workbook._3DRefs.GetExternSheet(bytesInf[k + 1]).IndFirstSheet;
						nArea[1] = Workbook._3DRefs.GetExternSheet(bytesInf[k + 1]).IndLastSheet;
						nArea[2] = BitConverter.ToInt16(bytesInf, k + 3);
						nArea[3] = bytesInf[k + 7];
						nArea[4] = BitConverter.ToInt16(bytesInf, k + 5);
						nArea[5] = bytesInf[k + 9];

						if (nArea[0] < 0 || nArea[1] < 0 || nArea[2] < 0 || nArea[3] < 0 || nArea[4] < 0 || nArea[5] < 0)
							strRet = strRet + "#REF!";
						else
						{
							strRet = strRet + "'" + Workbook.Worksheets[nArea[0]].Name + "'!";
							if (bytesInf[k + 8] == 0x80 || bytesInf[k + 8] == 0x0)
								strRet = strRet + "$";
							strRet = strRet + ExcelColumn.ColumnIndexToName(nArea[3] + 1);
							if (nArea[4] > -1)
							{
								if (bytesInf[k + 8] == 0x40 || bytesInf[k + 8] == 0x0)
									strRet = strRet + "$";
								strRet = strRet + (nArea[2] + 1);
							}
							strRet = strRet + ':';
							if (bytesInf[k + 10] == 0x80 || bytesInf[k + 10] == 0x0)
								strRet = strRet + "$";
							strRet = strRet + ExcelColumn.ColumnIndexToName(nArea[5] + 1);
							if (nArea[4] > -1)
							{
								if (bytesInf[k + 10] == 0x40 || bytesInf[k + 10] == 0x0)
									strRet = strRet + "$";
								strRet = strRet + (nArea[4] + 1);
							}
						}
						k = k + 10;
						break;
					case 0xFE:
						strRet = strRet + '(';
						break;
					case 0xFF:
						strRet = strRet + ';';
						break;
					default:
						break;
					#endregion
				}
			}
			return strRet;
		}
		/// <summary>
		/// Rebuilds infix order with a stack of byte lists. Operands are pushed as their full token
		/// bytes, a binary operator joins left, operator and right, and a bracket token wraps the
		/// top entry in 0xFE … 0x15. "1 2 3 * +" becomes 1 + 2 * 3; grouping stays correct because
		/// brackets are kept as tokens.
		/// </summary>
		private static byte[] RPNToInfN(byte[] RPN)
		{
			List<byte> RPNList = new List<byte>(RPN);
			Stack<List<byte>> stack = new Stack<List<byte>>();
			for (int i = 0; i < RPNList.Count; i++)
			{
				switch (RPNList[i])
				{
					#region for RPN -> Inf

					case 0x03:
					case 0x04:
					case 0x05:
					case 0x06:
					case 0x07:
					case 0x08:
					case 0x09:
					case 0x0A:
					case 0x0B:
					case 0x0C:
					case 0x0D:
					case 0x0E:
						// PlaceBinaryOperator always returns 0, so i does not move past the
						// one-byte operator.
						i += PlaceBinaryOperator(RPNList[i], stack);
						break;
					case 0x12:
					case 0x13:
					case 0x14:
						PlaceUnaryOperator(RPNList[i], stack);
						break;
					case 0x15:
						List<byte> tempbl1 = new List<byte>();
						List<byte> tempbl2 = new List<byte>();
						tempbl2 = stack.Pop();
						tempbl1.Add(0xFE);
						tempbl1.AddRange(tempbl2.GetRange(0, tempbl2.Count));
						tempbl1.Add(0x15);
						stack.Push(tempbl1);
						break;
					case 0x17:
						int StrLen = BitConverter.ToUInt16(RPN, i + 1);
						i += SetOperandInStack(RPNList, i, StrLen + 3, stack);
						break;
					// Only the one-argument SUM form becomes a call. Other 0x19 tokens, including
					// the IF jumps, are skipped, and the final 0x22 token of an IF then takes all
					// its arguments.
					case 0x19:
						if (RPN[i + 1] == 0x10)
							SetFunctionInStack(RPNList, i, 0x2, 0x1, stack);
						i = i + 3;
						break;
					case 0x1d:
						i += SetOperandInStack(RPNList, i, 0x2, stack);
						break;
					case 0x1e:
						i += SetOperandInStack(RPNList, i, 0x3, stack);
						break;
					case 0x1f:
						i += SetOperandInStack(RPNList, i, 0x9, stack);
						break;
					case 0x21:
					case 0x41:
					case 0x61:
						Int16 id = BitConverter.ToInt16(RPN, i + 1);
						// A fixed-argument token stores no count, so the function's maximum
						// argument count decides how many operands are taken.
						byte countOfArg = Functions.GetFunction(id).NumOfArgMax;
						SetFunctionInStack(RPNList, i, 0x3, countOfArg, stack);
						i = i + 2;
						break;
					case 0x22:
					case 0x42:
					case 0x62:
						byte Count = RPN[i + 1];
						SetFunctionInStack(RPNList, i, 0x4, Count, stack);
						i = i + 3;
						break;
					case 0x23:
					case 0x24:
					case 0x2A:
					case 0x43:
					case 0x44:
					case 0x4A:
					case 0x63:
					case 0x64:
					case 0x6A:
						i += SetOperandInStack(RPNList, i, 0x5, stack);
						break;
					case 0x25:
					case 0x2B:
					case 0x45:
					case 0x4B:
					case 0x65:
					case 0x6B:
						i += SetOperandInStack(RPNList, i, 0x9, stack);
						break;
					case 0x29:
					case 0x49:
					case 0x69:
						i += SetOperandInStack(RPNList, i, 0xE, stack);
						break;
					case 0x3A:
					case 0x5A:
					case 0x7A:
						i += SetOperandInStack(RPNList, i, 0x7, stack);
						break;
					case 0x3B:
					case 0x5B:
					case 0x7B:
						i += SetOperandInStack(RPNList, i, 0xB, stack);
						break;
					#endregion
				}
			}
			// The single remaining entry is the whole formula. An empty token array leaves the
			// stack empty, and Pop throws InvalidOperationException.
			return stack.Pop().ToArray();
		}
		/// <summary>
		/// Evaluates tokens with an untyped stack. Numbers are pushed as doubles; strings, booleans
		/// and cell values as they are; empty cells as String.Empty; areas as a _2DRef. Exceptions
		/// of the types listed at the end become error strings such as "#VALUE!" or "#DIV/0!".
		/// </summary>
		public static object Calculate(byte[] RPN, ExcelWorksheet Wsheet)
		{
			object retObj;
			Stack stack = new Stack();
			CultureInfo ci = new CultureInfo("en-US", false);

			try
			{
				for (int i = 0; i < RPN.Length; i++)
				{
					switch (RPN[i])
					{
						#region for calculate string

						// Unary plus and bracket tokens leave the value on the stack unchanged.
						case 0x12:
						case 0x15:
							break;

						case 0x03:
							double[] add;
							add = new double[2];
							// Binary operators pop the right operand first into index 0, so the
							// result is a[1] op a[0]. An empty-string operand counts as 0. For 7 -
							// 2, 2 is popped first and 5 is pushed.
							for (int j = 0; j < (add.Length); j++)
							{
								if (stack.Count == 0)
									throw new NotFoundOperandException("Orerand of (+)operation is not found.");
								if (stack.Peek().ToString() == "")
								{
									stack.Pop();
									add[j] = 0;
								}
								else
									if (!Functions.IsDouble(stack.Peek()))
										throw new OperandOfFunctionException("Operand in peak of stack is not double. Operation +.");
									else
										add[j] = (Convert.ToDouble(stack.Pop(), new CultureInfo("en-US", false)));
							}
							retObj = (add[1] + add[0]);
							// A sum that reaches double.MaxValue or overflows to infinity, such as
							// 1e308 + 1e308, raises OverflowException, which becomes "#NUM!".
							if ((double)retObj >= double.MaxValue)
								throw new OverflowException("Invalid numeric values in a formula or function.");
							stack.Push(retObj);
							break;

						case 0x04:
							double[] min;
							min = new double[2];
							for (int j = 0; j < (min.Length); j++)
							{
								if (stack.Peek().ToString() == "")
								{
									stack.Pop();
									min[j] = 0;
								}
								else
									if (!Functions.IsDouble(stack.Peek()))
										throw new OperandOfFunctionException("Operand in peak of stack is not double. Operation -.");
									else
										min[j] = Convert.ToDouble(stack.Pop());
							}
							retObj = (min[1] - min[0]);
							stack.Push(retObj);
							break;

						case 0x05:
							double[] multr;
							multr = new double[2];
							for (int j = 0; j < (multr.Length); j++)
							{
								if (stack.Peek().ToString() == "")
								{
									stack.Pop();
									multr[j] = 0;
								}
								else
									if (!Functions.IsDouble(stack.Peek()))
										throw new OperandOfFunctionException("Operand in peak of stack is not double. Operation *.");
									else
										multr[j] = Convert.ToDouble(stack.Pop());
							}
							retObj = multr[1] * multr[0];
							stack.Push(retObj);
							break;

						case 0x06:
							double[] divide;
							divide = new double[2];
							for (int j = 0; j < (divide.Length); j++)
							{
								if (stack.Peek().ToString() == "")
								{
									stack.Pop();
									divide[j] = 0;
								}
								else
									if (!Functions.IsDouble(stack.Peek()))
										throw new OperandOfFunctionException("Operand in peak of stack is not double. Operation /.");
									else
										divide[j] = Convert.ToDouble(stack.Pop(), ci);
							}
							// A zero divisor is reported explicitly because double division would
							// give infinity or NaN instead of throwing; it becomes "#DIV/0!".
							if (divide[0] == 0)
								throw new DivideByZeroException("Division by zero.");
							retObj = divide[1] / divide[0];
							stack.Push(retObj);
							break;

						case 0x07:
							double[] degree;
							degree = new double[2];
							for (int j = 0; j < (degree.Length); j++)
							{
								if (stack.Peek().ToString() == "")
								{
									stack.Pop();
									degree[j] = 0;
								}
								else
									if (!Functions.IsDouble(stack.Peek()))
										throw new OperandOfFunctionException("Operand in peak of stack is not double. Operation ^.");
									else
										degree[j] = Convert.ToDouble(stack.Pop());
							}
							retObj = Math.Pow(degree[1], degree[0]);
							stack.Push(retObj);
							break;

						case 0x08:
							string[] concat;
							concat = new string[2];
							for (int j = 0; j < (concat.Length); j++)
							{
								// A null operand is joined as an empty string. Numbers are
								// formatted with en-US, so 0.5 joins as "0.5".
								if (stack.Peek() == null)
								{
									concat[j] = String.Empty;
									stack.Pop();
								}
								else
									concat[j] = Convert.ToString(stack.Pop(), ci);
							}
							stack.Push(concat[1] + concat[0]);
							break;

						case 0x09:
							double[] less;
							less = new double[2];
							for (int j = 0; j < (less.Length); j++)
							{
								if (stack.Peek().ToString() == "")
								{
									stack.Pop();
									less[j] = 0;
								}
								else
									if (!Functions.IsDouble(stack.Peek()))
										throw new OperandOfFunctionException("Operand in peak of stack is not double. Operation <.");
									else
										less[j] = Convert.ToDouble(stack.Pop());
							}
							bool bless;
							if (less[1] < less[0])
								bless = true;
							else
								bless = false;
							stack.Push(bless);
							break;

						case 0x0A:
							double[] lesseq;
							lesseq = new double[2];
							for (int j = 0; j < (lesseq.Length); j++)
							{
								if (stack.Peek().ToString() == "")
								{
									stack.Pop();
									lesseq[j] = 0;
								}
								else
									if (!Functions.IsDouble(stack.Peek()))
										throw new OperandOfFunctionException("Operand in peak of stack is not double. Operation <=.");
									else
										lesseq[j] = Convert.ToDouble(stack.Pop());
							}
							bool bless2;
							if (lesseq[1] <= lesseq[0])
								bless2 = true;
							else
								bless2 = false;
							stack.Push(bless2);
							break;

						case 0x0B:
							object[] equel;
							equel = new object[2];
							for (int j = 0; j < (equel.Length); j++)
								equel[j] = stack.Pop();
							bool bequel;
							// Equality compares the ToString forms of both operands, so the number
							// 1 and the string "1" count as equal.
							if (equel[1].ToString() == equel[0].ToString())
								bequel = true;
							else
								bequel = false;
							stack.Push(bequel);
							break;

						case 0x0C:
							double[] morethan;
							morethan = new double[2];
							for (int j = 0; j < (morethan.Length); j++)
							{
								if (!Functions.IsDouble(stack.Peek()) && stack.Peek().ToString() != "")
									throw new OperandOfFunctionException("Operand in peak of stack is not double. Operation >=.");
								else
									morethan[j] = Functions.ObjectToDouble(new object[] { stack.Pop() })[0];
							}
							bool bmorethan;
							if (morethan[1] >= morethan[0])
								bmorethan = true;
							else
								bmorethan = false;
							stack.Push(bmorethan);
							break;

						case 0x0D:
							double[] more;
							more = new double[2];
							for (int j = 0; j < (more.Length); j++)
							{
								if (!Functions.IsDouble(stack.Peek()) && stack.Peek().ToString() != "")
									throw new OperandOfFunctionException("Operand in peak of stack is not double. Operation >.");
								else
									more[j] = Functions.ObjectToDouble(new object[] { stack.Pop() })[0];
							}
							bool bmore;
							if (more[1] > more[0])
								bmore = true;
							else
								bmore = false;
							stack.Push(bmore);
							break;

						case 0x0E:
							object[] nequel;
							nequel = new object[2];
							for (int j = 0; j < (nequel.Length); j++)
								nequel[j] = stack.Pop();
							bool bnequel;
							if (nequel[1].ToString() != nequel[0].ToString())
								bnequel = true;
							else
								bnequel = false;
							stack.Push(bnequel);
							break;

						case 0x13:
							if (!Functions.IsDouble(stack.Peek()))
								throw new OperandOfFunctionException("Operand in peak of stack is not double. Operation UnarSub.");
							double[] unmin;
							unmin = new double[1];
							unmin[0] = Convert.ToDouble(stack.Pop());
							retObj = unmin[0] * (-1);
							stack.Push(retObj);
							break;

						case 0x14:
							if (!Functions.IsDouble(stack.Peek()))
								throw new OperandOfFunctionException("Operand in peak of stack is not double. Operation %.");
							double[] nper;
							nper = new double[1];
							nper[0] = Convert.ToDouble(stack.Pop());
							// Percent scales by 0.01, so 5 becomes 0.05.
							retObj = nper[0] * 0.01;
							stack.Push(retObj);
							break;

						case 0x17:
							int StrLen;
							StrLen = BitConverter.ToUInt16(RPN, i + 1);
							Encoding latin1 = Encoding.GetEncoding("iso-8859-1");
							// Decodes the Latin-1 bytes Parse wrote and moves i to the string's
							// last byte.
							stack.Push(latin1.GetString(RPN, i + 3, StrLen));
							i = i + StrLen + 2;
							break;

						case 0x19:
							switch (RPN[i + 1])
							{
								case 0x1:
								case 0x2:
								case 0x8:
								case 0x40:
								case 0x41:
									// Jump and other attribute subtypes are skipped without
									// following their offsets. Every IF argument is therefore
									// evaluated and left on the stack for the closing function
									// token.
									i = i + 3;
									continue;
								case 0x10:
									object[] args = new object[1];
									var temp = stack.Pop();
									// One-argument SUM: a number is passed as is, an area is
									// expanded into its cell values, and anything else gives
									// "#VALUE!".
									if (Functions.IsDouble(temp))
										args[0] = Convert.ToDouble(temp, ci);
									else if (Functions.Is2DRef(temp))
									{
										var _2dRef = (_2DRef)temp;
										args = new object[_2dRef.Count];
										for (int j = 0; j < _2dRef.Count; j++)
											args[j] = _2dRef[j];
									}
									else
										throw new OperandOfFunctionException("Incorrect type of argumet of SUM-function.");
									Int16 id = Functions.GetFunction("SUM").ID;
									retObj = Functions.Calculate(id, args);
									stack.Push(retObj);
									i = i + 3;
									break;
								default:
									// Any other attribute subtype raises FormulaException, which
									// becomes "#N/A".
									throw new FormulaException("Formula expression contains unrecognized codes.");
							}
							break;

						case 0x1e:
							Int16 buffInt16;
							double buffInC;
							buffInt16 = BitConverter.ToInt16(RPN, i + 1);
							buffInC = Convert.ToDouble(buffInt16, ci);
							stack.Push(buffInC);
							i = i + 2;
							break;

						case 0x1f:
							stack.Push(BitConverter.ToDouble(RPN, i + 1));
							i = i + 8;
							break;

						case 0x1d:
							if (RPN[i + 1] == 1)
								stack.Push(true);
							else
								stack.Push(false);
							i = i + 1;
							break;

						case 0x21:
						case 0x41:
						case 0x61:

							Int16 funcId;
							funcId = BitConverter.ToInt16(RPN, i + 1);
							// A fixed-argument function pops its maximum argument count. param[0]
							// is the last argument, because the stack is popped top first.
							byte count = Functions.GetFunction(funcId).NumOfArgMax;
							object[] param = new object[count];
							for (int j = 0; j < count; j++)
								param[j] = stack.Pop();
							retObj = Functions.Calculate(funcId, param);
							stack.Push(retObj);
							i = i + 2;
							break;

						case 0x22:
						case 0x42:
						case 0x62:
							ArrayList argus = new ArrayList();
							ArrayList reargus = new ArrayList();
							// The count byte says how many operands to pop; areas among them are
							// expanded in place, so the argument list passed on holds single
							// values, last argument first.
							for (int j = 0; j < RPN[i + 1]; j++)
								argus.Add(stack.Pop());
							funcId = BitConverter.ToInt16(RPN, i + 2);
							for (int j = 0; j < argus.Count; j++)
							{
								if (Functions.Is2DRef(argus[j]))
								{
									var L = (_2DRef)argus[j];
									for (int k = 0; k < L.Count; k++)
										reargus.Add(L[k]);
								}
								else
									reargus.Add(argus[j]);
							}
							param = new object[reargus.Count];
							(reargus).CopyTo(param);
							retObj = Functions.Calculate(funcId, param);
							stack.Push(retObj);
							i = i + 3;
							break;

						case 0x23:
						case 0x43:
						case 0x63:
							CellName cellName = Wsheet.ParentWbook.defineCellNameList.GetCellName(BitConverter.ToInt16(RPN, i + 1));
							// For a range name, cell values are read row by row from Wsheet. For a
							// single-cell name, the value is read from the sheet stored in the
							// name's address.
							if (cellName.IsRange())
							{
								int numberOfRows = cellName.bottomRight.RowIndex - cellName.topLeft.RowIndex + 1;
								int numberOfColumns = cellName.bottomRight.ColumnIndex - cellName.topLeft.ColumnIndex + 1;
								_2DRef arrayIn = new _2DRef(numberOfRows * numberOfColumns);
								int k = 0;
								for (int j = cellName.topLeft.RowIndex; j <= cellName.bottomRight.RowIndex; j++)
								{
									for (int l = cellName.topLeft.ColumnIndex; l <= cellName.bottomRight.ColumnIndex; l++)
									{
										arrayIn[k] = Wsheet.Cells[j, l].Value;
										k++;
									}
								}
								stack.Push(arrayIn);
							}
							else
							{
								object val = Wsheet.ParentWbook._Worksheets[cellName.topLeft.WsheetIndex].
													Cells[cellName.topLeft.RowIndex, cellName.topLeft.ColumnIndex].Value;
								stack.Push(val);
							}
							i = i + 4;
							break;
						case 0x24:
						case 0x44:
						case 0x64:
							Int16[] Ref = new Int16[2];
							Ref[0] = BitConverter.ToInt16(RPN, i + 1);
							Ref[1] = RPN[i + 3];
							// An empty cell is pushed as String.Empty, so arithmetic reads it as 0
							// and concatenation as nothing.
							if (Wsheet.Cells[Ref[0], Ref[1]].Value == null)
								stack.Push(String.Empty);
							else
								stack.Push(Wsheet.Cells[Ref[0], Ref[1]].Value);
							i = i + 4;
							break;

						case 0x25:
						case 0x45:
						case 0x65:
							Ref = new Int16[4];
							Ref[0] = BitConverter.ToInt16(RPN, i + 1);
							Ref[1] = RPN[i + 5];
							Ref[2] = BitConverter.ToInt16(RPN, i + 3);
							Ref[3] = RPN[i + 7];
							int counter = 0;
							Int16 buffR;
							byte buffC;
							try
							{
								// Rows 0..2 and columns 0..1 give 3 × 2 = 6 slots. Cells are
								// filled row by row: A1, B1, A2, B2 for A1:B2.
								buffR = (Int16)(Ref[2] - Ref[0] + 1);
								buffC = (byte)(Ref[3] - Ref[1] + 1);
								if (buffR < 0 || buffC < 0)
									throw new AddressOfCellException("Index of last row > index of first row or index of last column > index of first column.");
							}
							catch (Exception e)
							{
								throw new AddressOfCellException("Error of calculation of a cell address.", e);
							}
							_2DRef arrRef = new _2DRef(buffR * buffC);
							for (int j = Ref[0]; j <= Ref[2]; j++)
								for (int l = Ref[1]; l <= Ref[3]; l++)
								{
									if (Wsheet.Cells[j, l].Value == null)
										arrRef[counter] = String.Empty;
									else
										arrRef[counter] = Wsheet.Cells[j, l].Value;
									counter++;
								}
							stack.Push(arrRef);
							i = i + 8;
							break;

						case 0x29:
						case 0x49:
						case 0x69:
							// Skips the token and its two bytes, then reads two 5-byte end
							// operands, each a defined name's top-left or a plain row and column.
							// After the second, i points at the closing byte, which the loop's i++
							// skips.
							i = i + 3;
							Ref = new Int16[4];
							for (int j = 0; j < 2; i = i + 5, j++)
							{
								byte id = RPN[i];
								switch (id)
								{
									case 0x23:
									case 0x43:
									case 0x63:
										{
											CellName cellName1 = Wsheet.ParentWbook.defineCellNameList.GetCellName(BitConverter.ToInt16(RPN, i + 1));
											Ref[2 * j] = (Int16)cellName1.topLeft.RowIndex;
											Ref[2 * j + 1] = (Int16)(cellName1.topLeft.ColumnIndex);
										}
										break;

									case 0x24:
									case 0x44:
									case 0x64:
										Ref[2 * j] = BitConverter.ToInt16(RPN, i + 1);
										Ref[2 * j + 1] = RPN[i + 3];
										break;

									default:
										throw new AddressOfCellException("");
								}
							}
							counter = 0;
							try
							{
								buffR = (Int16)(Ref[2] - Ref[0] + 1);
								buffC = (byte)(Ref[3] - Ref[1] + 1);
								if (buffR < 0 || buffC < 0)
									throw new AddressOfCellException("Index of last row > index of first row or index of last column > index of first column.");
							}
							catch (Exception e)
							{
								throw new AddressOfCellException("Error of calculation of a cell address.", e);
							}
							arrRef = new _2DRef(buffR * buffC);
							for (int j = Ref[0]; j <= Ref[2]; j++)
								for (int l = Ref[1]; l <= Ref[3]; l++)
								{
									if (Wsheet.Cells[j, l].Value == null)
										arrRef[counter] = String.Empty;
									else
										arrRef[counter] = Wsheet.Cells[j, l].Value;
									counter++;
								}
							stack.Push(arrRef);
							break;
						case 0x2A:
						case 0x4A:
						case 0x6A:
							// Error references always raise AddressOfCellException, giving
							// "#REF!".
							throw new AddressOfCellException("");

						case 0x2B:
						case 0x4B:
						case 0x6B:
							throw new AddressOfCellException("");

						case 0x3A:
						case 0x5A:
						case 0x7A:
							Int16[] refn = new Int16[3];
							// A 3D single reference reads the cell from the first sheet of the
							// stored span only.
							refn[0] = Wsheet.ParentWbook._3DRefs.GetExternSheet(RPN[i + 1]).IndFirstSheet;
							refn[1] = BitConverter.ToInt16(RPN, i + 3);
							refn[2] = RPN[i + 5];
							if (Wsheet.ParentWbook._Worksheets[refn[0]].Cells[refn[1], refn[2]].Value == null)
								stack.Push(String.Empty);
							else
								stack.Push(Wsheet.ParentWbook._Worksheets[refn[0]].Cells[refn[1], refn[2]].Value);
							i = i + 6;
							break;

						case 0x3B:
						case 0x5B:
						case 0x7B:
							refn = new Int16[6];
							refn[0] = Wsheet.ParentWbook._3DRefs.GetExternSheet(RPN[i + 1]).IndFirstSheet;
							refn[1] = Wsheet.ParentWbook._3DRefs.GetExternSheet(RPN[i + 1]).IndLastSheet;
							refn[2] = BitConverter.ToInt16(RPN, i + 3);
							refn[3] = RPN[i + 7];
							refn[4] = BitConverter.ToInt16(RPN, i + 5);
							refn[5] = RPN[i + 9];
							Int16 interCol;
							Int16 interRow;
							Int16 interNum;
							try
							{
								interNum = (Int16)(refn[1] - refn[0] + 1);
								interRow = (Int16)(refn[4] - refn[2] + 1);
								interCol = (Int16)(refn[5] - refn[3] + 1);
								if (interRow < 0 || interCol < 0 || interNum < 0)
									throw new AddressOfCellException("Index of last row > index of first row or index of last column > index of first column or index of last worksheet > index of first worksheet.");
							}
							catch (Exception e)
							{
								throw new AddressOfCellException("Error of calculation of a cell address.", e);
							}
							// Size is sheets × rows × columns. Values are ordered by sheet, then
							// row, then column, and read through each sheet's _Rows.
							_2DRef arrRef1 = new _2DRef(interRow * interCol * interNum);
							counter = 0;
							for (int j = refn[0]; j <= refn[1]; j++)
								for (int l = refn[2]; l <= refn[4]; l++)
									for (int k = refn[3]; k <= refn[5]; k++)
									{
										if (Wsheet.ParentWbook._Worksheets[j]._Rows[l][k].Value == null)
											arrRef1[counter] = String.Empty;
										else
											arrRef1[counter] = Wsheet.ParentWbook._Worksheets[j]._Rows[l][k].Value;
										counter++;
									}
							stack.Push(arrRef1);
							i = i + 10;
							break;

						default:
							throw new FormulaException("Formula expression contains unrecognized codes.");

						#endregion
					}
				}
			}
			catch (OperandOfFunctionException)
			{
				// Each listed exception type maps to one error string. Other exceptions, such as
				// InvalidOperationException when a Pop finds the stack empty, reach the caller.
				return ("#VALUE!");
			}
			catch (DivideByZeroException)
			{
				return ("#DIV/0!");
			}
			catch (AddressOfCellException)
			{
				return ("#REF!");
			}
			catch (NotFoundOperandException)
			{
				return ("#NAME?");
			}
			catch (IdOfFunctionException)
			{
				return ("#NAME?");
			}
			catch (ArgumentNullException)
			{
				return ("#NULL!");
			}
			catch (OverflowException)
			{
				return ("#NUM!");
			}
			catch (FormulaException)
			{
				return ("#N/A");
			}

			// The value left on top after the last token is the formula's result.
			return stack.Pop();
		}
		/// <summary>
		/// Lists cell objects that the tokens reference. Defined names contribute only their
		/// top-left cell, and areas contribute each cell in the rectangle. Token sizes in the steps
		/// follow the same layout as the other walkers.
		/// </summary>
		public static ArrayList FindUsedCells(byte[] RPN, BasicExcelCell ParentCell, ExcelWorksheet Wsheet)
		{
			ArrayList ret = new ArrayList();

			for (int i = 0; i < RPN.Length; i++)
				switch (RPN[i])
				{
					#region for FindUsedCells

					case 0x17:
						int len = BitConverter.ToUInt16(RPN, i + 1);
						i += len + 2;
						break;

					case 0x19:
						i += 3;
						break;

					case 0x1e:
					case 0x21:
					case 0x41:
					case 0x61:
						i += 2;
						break;
					case 0x1F:
						i += 8;
						break;
					case 0x22:
					case 0x42:
					case 0x62:
						i += 3;
						break;


					case 0x23:
					case 0x43:
					case 0x63:
						int numCellName = BitConverter.ToInt16(RPN, i + 1);
						ExcelCellAddress add = Wsheet.ParentWbook.defineCellNameList.GetCellName(numCellName).topLeft;
						ret.Add(Wsheet.ParentWbook._Worksheets[add.WsheetIndex].Rows[add.RowIndex][add.ColumnIndex]);
						i += 4;
						break;

					case 0x24:
					case 0x44:
					case 0x64:
						Int16[] IntBuf = new Int16[2];
						IntBuf[0] = BitConverter.ToInt16(RPN, i + 1);
						IntBuf[1] = RPN[i + 3];
						// Negative indices, as in an error reference, add no cell.
						if (IntBuf[0] >= 0 && IntBuf[1] >= 0)
							ret.Add(Wsheet.Rows[IntBuf[0]][IntBuf[1]]);
						i += 4;
						break;

					case 0x25:
					case 0x45:
					case 0x65:
						IntBuf = new Int16[4];
						IntBuf[0] = BitConverter.ToInt16(RPN, i + 1);
						IntBuf[1] = RPN[i + 5];
						IntBuf[2] = BitConverter.ToInt16(RPN, i + 3);
						IntBuf[3] = RPN[i + 7];
						Int16 Rowws = (Int16)(IntBuf[2] - IntBuf[0] + 1);
						byte Clms = (byte)(IntBuf[3] - IntBuf[1] + 1);
						if (Rowws >= 0 && Clms >= 0)
						{
							for (Int16 j = IntBuf[0]; j <= IntBuf[2]; j++)
								for (Int16 k = IntBuf[1]; k <= IntBuf[3]; k++)
									ret.Add(Wsheet.Rows[j][k]);
						}
						i += 8;
						break;

					case 0x29:
					case 0x49:
					case 0x69:
						// Skips only the 3-byte header, so the two end operands that follow are
						// then handled as ordinary name or cell tokens; the cells between the ends
						// are not listed.
						i = i + 3;
						break;
					case 0x2A:
					case 0x4A:
					case 0x6A:
						i = i + 4;
						break;

					case 0x2B:
					case 0x4B:
					case 0x6B:
						i = i + 8;
						break;

					case 0x3A:
					case 0x5A:
					case 0x7A:
						IntBuf = new Int16[4];
						IntBuf[0] = Wsheet.ParentWbook._3DRefs.GetExternSheet(
										BitConverter.ToInt16(RPN, i + 1)).IndFirstSheet;
						IntBuf[1] = Wsheet.ParentWbook._3DRefs.GetExternSheet(
																	BitConverter.ToInt16(RPN, i + 1)).IndLastSheet;
						IntBuf[2] = BitConverter.ToInt16(RPN, i + 3);
						IntBuf[3] = RPN[i + 5];
						// The same cell is added once per sheet in the span, but only when both
						// sheet indices fall within the workbook's sheet list.
						if (IntBuf[0] > -1 && IntBuf[1] > -1 && IntBuf[0] < Wsheet.ParentWbook._Worksheets.Count &&
							IntBuf[1] < Wsheet.ParentWbook._Worksheets.Count)
							for (Int16 j = IntBuf[0]; j <= IntBuf[1]; j++)
								ret.Add(Wsheet.ParentWbook._Worksheets[j].Rows[IntBuf[2]][IntBuf[3]]);
						i += 6;
						break;

					case 0x3B:
					case 0x5B:
					case 0x7B:
						IntBuf = new Int16[6];
						IntBuf[0] = Wsheet.ParentWbook._3DRefs.GetExternSheet(
										BitConverter.ToInt16(RPN, i + 1)).IndFirstSheet;
						IntBuf[1] = Wsheet.ParentWbook._3DRefs.GetExternSheet(
										BitConverter.ToInt16(RPN, i + 1)).IndLastSheet;
						IntBuf[2] = BitConverter.ToInt16(RPN, i + 3);
						IntBuf[3] = RPN[i + 7];
						IntBuf[4] = BitConverter.ToInt16(RPN, i + 5);
						IntBuf[5] = RPN[i + 9];
						if (IntBuf[0] > -1 && IntBuf[1] > -1 && IntBuf[0] < Wsheet.ParentWbook._Worksheets.Count &&
							IntBuf[1] < Wsheet.ParentWbook._Worksheets.Count)
							for (Int16 j = IntBuf[0]; j <= IntBuf[1]; j++)
								if (IntBuf[2] == -1 && IntBuf[4] == -1)
									for (Int16 l = IntBuf[3]; l <= IntBuf[5]; l++)
									{
										Wsheet.ColumnWidths.Values[l].UsedInCell.Add(ParentCell);
									}
								else
									for (Int16 k = IntBuf[2]; k <= IntBuf[4]; k++)
										for (Int16 l = IntBuf[3]; l <= IntBuf[5]; l++)
											ret.Add(Wsheet.ParentWbook._Worksheets[j].Rows[k][l]);

						i += 10;
						break;


					#endregion
				}
			return ret;
		}

		//This functions only for rpn-tokens Shared Formula
		internal static byte[] ReplaceRefNToRef(int RowIndex, int ColIndex, SHRFMLA ShrFrma)
		{
			// Works on a copy, so the shared record's data stays unchanged. Each 0x2C-family token
			// becomes the matching plain cell token (0x2C, 0x4C, 0x6C to 0x24, 0x44, 0x64) and has
			// its relative parts shifted. Stored row 1 with flags 0xC0, at RowIndex 5, becomes row
			// 6.
			byte[] RPN = new byte[ShrFrma.Data.Length];
			ShrFrma.Data.CopyTo(RPN, 0);
			for (int i = 0; i < RPN.Length; i++)
				if (RPN[i] == 0x2C ||
					RPN[i] == 0x2C + 32 ||
					RPN[i] == 0x2C + 64)
				{
					if (RPN[i] == 0x2C)
						RPN[i] = 0x24;
					else
						if (RPN[i] == 0x2C + 32)
							RPN[i] = 0x44;
						else
							RPN[i] = 0x64;
					ShiftRelative(RPN, i + 1, i + 3, RowIndex, ColIndex);
					i = i + 4;
				}
				else
					i += TokenDataLength(RPN, i);
			return RPN;
		}

		/// <summary>
		/// Moves references after a row or column is inserted (IsAdd) or removed. Only indices
		/// greater than Index move, by one. Inserting a row at Index 4 turns row 5 into 6 and
		/// leaves row 4 alone. Row and column are both compared with Index, but only the chosen
		/// direction has a nonzero step.
		/// </summary>
		internal static void ReplaceRef(ref byte[] RPN, int Index, bool IsRow, bool IsAdd)
		{
			sbyte ColInc = 0;
			sbyte RowInc = 0;
			byte[] buff = new byte[2];
			if (IsRow)
				if (IsAdd)
					RowInc++;
				else
					RowInc--;
			else
				if (IsAdd)
					ColInc++;
				else
					ColInc--;
			for (int i = 0; i < RPN.Length; i++)
			{
				switch (RPN[i])
				{
					case 0x24:
					case 0x44:
					case 0x64:
						Int16[] Ref = new Int16[2];
						Ref[0] = BitConverter.ToInt16(RPN, i + 1);
						Ref[1] = RPN[i + 3];
						if (Ref[0] > Index)
							Ref[0] += RowInc;
						if (Ref[1] > Index)
							Ref[1] += ColInc;
						// Writes the changed row back as two bytes and the column as one byte, at
						// the same offsets it was read from.
						buff = BitConverter.GetBytes(Ref[0]);
						RPN[i + 1] = buff[0];
						RPN[i + 2] = buff[1];
						RPN[i + 3] = (byte)Ref[1];
						i += 4;
						break;
					case 0x25:
					case 0x45:
					case 0x65:
						Ref = new Int16[4];
						Ref[0] = BitConverter.ToInt16(RPN, i + 1);
						Ref[1] = RPN[i + 5];
						Ref[2] = BitConverter.ToInt16(RPN, i + 3);
						Ref[3] = RPN[i + 7];
						if (Ref[0] > Index)
							Ref[0] += RowInc;
						if (Ref[1] > Index)
							Ref[1] += ColInc;
						if (Ref[2] > Index)
							Ref[2] += RowInc;
						if (Ref[3] > Index)
							Ref[3] += ColInc;
						buff = BitConverter.GetBytes(Ref[0]);
						RPN[i + 1] = buff[0];
						RPN[i + 2] = buff[1];
						RPN[i + 5] = (byte)Ref[1];
						buff = BitConverter.GetBytes(Ref[2]);
						RPN[i + 3] = buff[0];
						RPN[i + 4] = buff[1];
						RPN[i + 7] = (byte)Ref[3];
						i += 8;
						break;
					case 0x1E:
					case 0x21:
					case 0x41:
					case 0x61:
						i += 2;
						break;
					case 0x19:
					case 0x22:
					case 0x42:
					case 0x62:
						i += 3;
						break;
					case 0x1F:
						i += 8;
						break;
					case 0x17:
						int StrLen = BitConverter.ToUInt16(RPN, i + 1);
						i += StrLen + 2;
						break;
				}
			}
		}

		//This functions only for rpn-tokens Shared Formula
		internal static void ReplaceAreaNToArea(ref byte[] OriginalRPN, int RowIndex, int ColumnIndex)
		{
			// Changes the array in place: 0x2D, 0x4D and 0x6D lose 8 and become 0x25, 0x45 and
			// 0x65. Both corners are shifted by the given row and column where their flags mark
			// them relative.
			for (int i = 0; i < OriginalRPN.Length; i++)
				switch (OriginalRPN[i])
				{
					case 0x2D:
					case 0x2D + 32:
					case 0x2D + 64:
						OriginalRPN[i] = (byte)(OriginalRPN[i] - 0x08);
						ShiftRelative(OriginalRPN, i + 1, i + 5, RowIndex, ColumnIndex);
						ShiftRelative(OriginalRPN, i + 3, i + 7, RowIndex, ColumnIndex);
						i += 8;
						break;
					default:
						i += TokenDataLength(OriginalRPN, i);
						break;
				}
		}

		/// <summary>
		/// The count of data bytes that follow the token at Index, for the tokens that the
		/// shared-formula walks step over; 0 for any other token.
		/// </summary>
		private static int TokenDataLength(byte[] RPN, int Index)
		{
			switch (RPN[Index])
			{
				case 0x17:
					// A string's step is its stored length plus the two length bytes: "abc" gives
					// 5.
					return BitConverter.ToUInt16(RPN, Index + 1) + 2;
				case 0x19:
				case 0x22:
				case 0x42:
				case 0x62:
					return 3;
				case 0x1E:
				case 0x21:
				case 0x41:
				case 0x61:
					return 2;
				case 0x1F:
				case 0x25:
				case 0x45:
				case 0x65:
				case 0x2D:
				case 0x4D:
				case 0x6D:
					return 8;
				case 0x24:
				case 0x44:
				case 0x64:
					return 4;
				case 0x3A:
				case 0x5A:
				case 0x7A:
					return 6;
				case 0x3B:
				case 0x5B:
				case 0x7B:
					return 10;
			}
			// Returning 0 for other tokens moves the caller's walk one byte, onto the next token.
			return 0;
		}
		internal static byte[] GetValidRPN(int RowIndex, int ColIndex, ExcelWorksheet Wsheet, SHRFMLA ShrFrma)
		{
			// Returns a shifted copy of the shared formula's tokens. Plain cells and areas move by
			// RowIndex and ColIndex where relative, and 3D references are stepped over unchanged.
			byte[] RPNAns = new byte[ShrFrma.RPN.Length];
			ShrFrma.RPN.CopyTo(RPNAns, 0);
			for (int i = 0; i < RPNAns.Length; i++)
				switch (RPNAns[i])
				{
					case 0x17:
						int len = BitConverter.ToUInt16(RPNAns, i + 1);
						i += len + 2;
						break;

					case 0x1D:
						i = i + 1;
						break;
					case 0x1E:
					case 0x21:
					case 0x41:
					case 0x61:
						i = i + 2;
						break;
					case 0x1F:
						i = i + 8;
						break;
					case 0x24:
					case 0x44:
					case 0x64:
						ShiftRelative(RPNAns, i + 1, i + 3, RowIndex, ColIndex);
						i += 4;
						break;
					case 0x19:
					case 0x22:
					case 0x42:
					case 0x62:
						i += 3;
						break;
					case 0x25:
					case 0x45:
					case 0x65:
						ShiftRelative(RPNAns, i + 1, i + 5, RowIndex, ColIndex);
						ShiftRelative(RPNAns, i + 3, i + 7, RowIndex, ColIndex);
						i += 8;
						break;
					case 0x3A:
					case 0x5A:
					case 0x7A:
						i += 6;
						break;
					case 0x3B:
					case 0x5B:
					case 0x7B:
						i += 10;
						break;
				}
			return RPNAns;
		}

		/// <summary>
		/// Adds the offsets to the relative parts of a reference of a shared formula: the row at
		/// RowPos, the column at ColPos with its flags after it (0x80 row relative, 0x40 column relative).
		/// </summary>
		private static void ShiftRelative(byte[] RPN, int RowPos, int ColPos, int RowOffset, int ColOffset)
		{
			// The row is changed as an Int16 and the column as a byte, so their sums wrap at 65536
			// and 256 respectively.
			if ((RPN[ColPos + 1] & 0x80) != 0)
				BitConverter.GetBytes((Int16)(BitConverter.ToInt16(RPN, RowPos) + RowOffset)).CopyTo(RPN, RowPos);
			if ((RPN[ColPos + 1] & 0x40) != 0)
				RPN[ColPos] = (byte)(RPN[ColPos] + ColOffset);
		}

		/// <summary>
		/// Returns true at the first 3D token whose stored sheet index GetExternSheet rejects with
		/// ExcelIndexException, and stops scanning there.
		/// </summary>
		internal static bool IsRefOnMissingSpreadsheet(byte[] RPN, ExcelWorksheet Wsheet)
		{
			bool hasRef = false;
			for (int i = 0; i < RPN.Length; i++)
			{
				switch (RPN[i])
				{
					case 0x17:
						int len = BitConverter.ToUInt16(RPN, i + 1);
						i += len + 2;
						break;
					case 0x19:
						i = i + 3;
						break;
					case 0x1D:
						i = i + 1;
						break;
					case 0x1E:
					case 0x21:
					case 0x41:
					case 0x61:
						i = i + 2;
						break;
					case 0x22:
					case 0x42:
					case 0x62:
						i = i + 3;
						break;
					case 0x24:
					case 0x44:
					case 0x64:
						i = i + 4;
						break;

					case 0x1F:
					case 0x25:
					case 0x45:
					case 0x65:
						i = i + 8;
						break;

					case 0x3A:
					case 0x5A:
					case 0x7A:
						try
						{
							Wsheet.ParentWbook._3DRefs.GetExternSheet(
								BitConverter.ToInt16(RPN, i + 1));
						}
						catch (ExcelIndexException)
						{
							hasRef = true;
						}
						i = i + 6;
						break;

					case 0x3B:
					case 0x5B:
					case 0x7B:
						try
						{
							Wsheet.ParentWbook._3DRefs.GetExternSheet(
								BitConverter.ToInt16(RPN, i + 1));
						}
						catch (ExcelIndexException)
						{
							hasRef = true;
						}
						i = i + 10;
						break;
				}
				if (hasRef)
					break;
			}
			return hasRef;
		}

		/// <summary>
		/// Turns commas outside double-quoted text into ';', so SUM(A1,"a,b") becomes
		/// SUM(A1;"a,b"). Parse depends on this, because it treats only ';' as the argument
		/// separator.
		/// </summary>
		private static string CommaToSemicolon(string Formula)
		{
			bool WithinQuotes = false;
			for (int i = 0; i < Formula.Length; i++)
			{
				if (Formula[i] == '\"')
					if (WithinQuotes)
						WithinQuotes = false;
					else
						WithinQuotes = true;
				if (Formula[i] == ',' && !WithinQuotes)
				{
					Formula = Formula.Remove(i, 1);
					Formula = Formula.Insert(i, ";");
				}
			}
			return Formula;
		}
		/// <summary>
		/// StartInd must point at an open bracket. Returns the text between it and its matching
		/// closing bracket, ignoring brackets inside quotes. From index 3 of "SUM(A1;(B1))" the
		/// result is "A1;(B1)". Without a match the result is empty.
		/// </summary>
		private static string FunctionArguments(string Formula, int StartInd)
		{
			byte cnt = 0;
			string retStr = "";
			bool WithinQuotes = false;
			for (int i = StartInd; i < Formula.Length; i++)
			{
				if (Formula[i] == '\"')
					WithinQuotes = !WithinQuotes;
				if (WithinQuotes)
					continue;
				if (Formula[i] == '(')
					cnt++;
				if (Formula[i] == ')')
					cnt--;
				if (cnt == 0)
				{
					retStr = Formula.Substring(StartInd + 1, i - StartInd - 1);
					break;
				}
			}
			return retStr;
		}
		/// <summary>
		/// Adds the class offset to the base type: 'R' +32, 'V' +64, 'A' +96, taken from the
		/// enclosing function's parameter class at argument index Count. At top level +64 is used.
		/// Type 4 in an 'R' parameter gives 0x24, and at top level 0x44.
		/// </summary>
		private static byte GetIDOfRef(Function Func, byte Count, byte Type, char LeftChar, char RightChar)
		{
			byte bRet = Type;
			if (Func != null)
			{
				switch (Func.ParamClass[Count])
				{
					case 'R':
						bRet += 32;
						break;
					case 'V':
						bRet = (byte)(bRet + 64);
						break;
					case 'A':
						bRet = (byte)(bRet + 96);
						break;
					default:
						throw new Exception("Incorrect " + Func.LocalName + ".ParamClass. " + Func.ParamClass[Count]);
				}
			}
			else
			{
				bRet += 64;
			}
			return bRet;
		}
		private static byte[] GetIDOfRefErr(Function Func, byte Count, bool IsArea, char LeftChar, char RightChar)
		{
			byte bRet;
			byte[] retArr;
			// Returns a zero-filled array, 9 bytes for an area and 5 for a single reference; only
			// the first byte, the token, is set.
			if (IsArea)
				{
					bRet = 0x0B;
					retArr = new byte[(4+4+1)];
				}
				else
				{
					bRet = 0x0A;
					retArr = new byte[(4+1)];
				}

			// The enclosing function's class is used only when neither neighbouring character is
			// an operator; otherwise +64 is added. An unrecognised class leaves the bare 0x0A or
			// 0x0B.
			if (Func != null && (!Functions.IsOperator(LeftChar) && !Functions.IsOperator(RightChar)))
			{
				switch (Func.ParamClass[Count])
				{
					case 'R':
						bRet += 32;
						break;
					case 'V':
						bRet = (byte)(bRet + 64);
						break;
					case 'A':
						bRet = (byte)(bRet + 96);
						break;
				}
			}
			else
				bRet += 64;
			retArr[0] = bRet;
			return retArr;
		}

		private static byte[] GetIDOf3DRef(byte[] RPN, Int16 IndRef)
		{
			byte bRet;
			byte[] retArr = new byte[RPN.Length + 2];
			// The token's two hex digits pick the 3D form: a high digit of 2, 4 or 6 gives 0x30,
			// 0x50 or 0x70, and a low digit of 4 adds 10, 5 adds 11. [0x44, r, r, c, f] with
			// IndRef 3 becomes [0x5A, 03, 00, r, r, c, f].
			char[] IdOfToken = String.Format("{0:X}", RPN[0]).ToCharArray();
			RPN.CopyTo(retArr, 2);
			switch (IdOfToken[0])
			{
				case '2':
					bRet = 0x30;
					break;
				case '4':
					bRet = 0x50;
					break;
				case '6':
					bRet = 0x70;
					break;
				default:
					throw new Exception("Incorrect ID of tRef. ID == " + IdOfToken[0]);
			}
			if (IdOfToken[1] == '4')
				bRet += 10;
			else if (IdOfToken[1] == '5')
				bRet += 11;
			else
				throw new Exception("Incorrect ID of tRef. ID == " + IdOfToken[0]);
			retArr[0] = bRet;
			byte[] bIndRef = BitConverter.GetBytes(IndRef);
			for (byte x = 1; x < 3; x++)
				retArr[x] = bIndRef[x - 1];

			return retArr;
		}
		private static byte GetIDOfRetFunc(Function Func)
		{
			byte bRet;
			// The base is 0x02 for variable-argument functions and 0x01 for fixed ones, then the
			// return class adds 32, 64 or 96. A variable function of value class gives 0x42.
			if (Func.IsFuncVar)
				bRet = 0x02;
			else
				bRet = 0x01;
			switch (Func.RetClass)
			{
				case 'R':
					bRet += 32;
					return bRet;
				case 'V':
					bRet += 64;
					return bRet;
				case 'A':
					bRet += 96;
					return bRet;
				default:
					throw new Exception("Incorrect " + Func.LocalName + ".RetClass. " + Func.RetClass);
			}
		}
		private static void AddBytes(ref List<byte> RPN, Int16 Value)
		{
			// Bytes are written in the machine's order (little-endian on common platforms), which
			// matches the BitConverter reads the walkers use.
			RPN.AddRange(BitConverter.GetBytes(Value));
		}
		private static void AddBytes(ref List<byte> RPN, Double Value)
		{
			RPN.AddRange(BitConverter.GetBytes(Value));
		}

		/// <summary>
		/// Moves the operators of the stack to the RPN in the order they apply, down to the marker of
		/// the last argument separator or to the open parenthesis, which only Closing takes (as tParen).
		/// </summary>
		private static void SetOrerators(ref Stack<byte> stack, ref List<byte> RPN, bool Closing = false)
		{
			// Without Closing, the flush stops before an open-bracket marker. A separator marker
			// is removed but never written. With Closing set, the pop goes through the open
			// bracket and writes it: a stack of (, +, * with * on top emits *, +, 0x15.
			while (stack.Count > 0 && (Closing || stack.Peek() != 0x15))
			{
				byte temp = stack.Pop();
				if (temp == 0x17)
					break;
				RPN.Add(temp);
				if (temp == 0x15)
					break;
			}
		}
		private static int GetPriorityOfOperator(byte FirstOperatorId, Stack<byte> stack)
		{
			int firstIdPr = 0;
			int secondIdPr = 0;
			// -1 tells the caller to stop popping: the stack is empty, or its top is an
			// open-bracket or separator marker.
			if (stack.Count == 0)
				return -1;
			byte SecOperatorId = stack.Peek();
			if (stack.Peek() == 0x15 || stack.Peek() == 0x17)
				return -1;
			// A lower row index binds tighter. The result is 1 when the new operator binds looser
			// than the stack top, 0 when they are equal, and -1 when it binds tighter. '+' (row 4)
			// against '*' (row 3) gives 1, so '*' is popped. IDs not in the table count as row 0.
			byte[][] Priority = new byte[][] {
												new byte[]{0x13, 0x12},													//-	+		UnarMinus UnarPlus
												new byte[]{0x14},														//%				Percent
												new byte[]{0x07},														//^				Expon
												new byte[]{0x05, 0x06},													//*	/				Mult	Divide
												new byte[]{0x03, 0x04},													//+	-				Plus	Minus
												new byte[]{0x08, 0x0C, 0x0A, 0x0B, 0x0E, 0x09, 0x0D} };					// &	>=	<=	=	<>	<	>	Concat	GE		LE		EQ		NE		LT		GT
			for (int j = 0; j < Priority.Length; j++)
				for (int i = 0; i < Priority[j].Length; i++)
					if (Priority[j][i] == FirstOperatorId)
						firstIdPr = j;
			for (int j = 0; j < Priority.Length; j++)
				for (int i = 0; i < Priority[j].Length; i++)
					if (Priority[j][i] == SecOperatorId)
						secondIdPr = j;
			if (firstIdPr > secondIdPr)
				return 1;
			else if (firstIdPr == secondIdPr)
				return 0;
			else
				return -1;
		}
		private static int PlaceBinaryOperator(byte OperatorId, Stack<List<byte>> stack)
		{
			List<byte> retbl = new List<byte>();
			List<byte> tempbl1 = new List<byte>();
			List<byte> tempbl2 = new List<byte>();
			// The right operand is on top, so it is popped first and placed after the operator.
			tempbl2 = stack.Pop();
			tempbl1 = stack.Pop();
			retbl.AddRange(tempbl1.GetRange(0, tempbl1.Count));
			retbl.Add(OperatorId);
			retbl.AddRange(tempbl2.GetRange(0, tempbl2.Count));
			stack.Push(retbl);
			return 0;
		}
		private static void PlaceUnaryOperator(byte OperatorId, Stack<List<byte>> stack)
		{
			List<byte> tempbl = new List<byte>();
			List<byte> retbl = new List<byte>();
			tempbl = stack.Pop();
			// Percent is placed after its operand; unary plus and minus are placed before it.
			if (OperatorId == 0x14)
			{
				retbl.AddRange(tempbl.GetRange(0, tempbl.Count));
				retbl.Add(OperatorId);
			}
			else
			{
				retbl.Add(OperatorId);
				retbl.AddRange(tempbl.GetRange(0, tempbl.Count));
			}
			stack.Push(retbl);
		}
		private static int SetOperandInStack(List<byte> RPN, int StartPos, int Length, Stack<List<byte>> stack)
		{
			stack.Push(RPN.GetRange(StartPos, Length));
			// Returns Length - 1 so that the caller's i, after its own i++, lands on the next
			// token.
			return Length - 1;
		}
		private static void SetFunctionInStack(List<byte> RPN, int StartPos, int Length, int Count, Stack<List<byte>> stack)
		{
			List<byte> tempbl = new List<byte>();
			List<List<byte>> stl = new List<List<byte>>();
			tempbl.AddRange(RPN.GetRange(StartPos, Length));
			tempbl.Add(0xFE);
			if (Count > 0)
			{
				// Pops Count entries, top first, then appends them in reverse so the first
				// argument comes first, each followed by 0xFF. The last 0xFF becomes 0x15. With A
				// and B on the stack, B on top, the result is token 0xFE A 0xFF B 0x15. A count of
				// 0 gives token 0xFE 0x15.
				for (int i = 0; i < Count; i++)
					stl.Add(stack.Pop());
				for (int i = (Count - 1); i >= 0; i--)
				{
					tempbl.AddRange(stl[i].GetRange(0, stl[i].Count));
					tempbl.Add(0xFF);
				}
				tempbl[(tempbl.Count - 1)] = 0x15;
			}
			else
				tempbl.Add(0x15);
			stack.Push(tempbl);
		}
	}
}
