using System;
using System.IO;
using System.Linq;
using BELLAVAN.Spreadsheet;
using Xunit;

namespace BELLAVAN.Tests
{
	/// <summary>
	/// Formulas: the recalculation of the formulas of a workbook read from .xls and .xlsx, and the
	/// rules of the parser, the operators and the registered functions.
	/// </summary>
	public class FormulaTests
	{
		/// <summary>
		/// Column B of Formulas.xls and Formulas.xlsx (LibreOffice, A1 2, A2 3, A3 0.5, A4 1000,
		/// A5 4, A6 "abc", A7 "12:00:00"): each formula's text and value. The cached numbers of the
		/// computed formulas are set to 0 in both files, so only a recalculation gives these values.
		/// </summary>
		static readonly object[][] ColumnB = {
			new object[] { "A1+A2*2", 8.0 },
			new object[] { "(A1+A2)/A1", 2.5 },
			new object[] { "A1-A2", -1.0 },
			new object[] { "A1^3", 8.0 },
			new object[] { "A6&\"d\"", "abcd" },
			new object[] { "A1=2", true },
			new object[] { "A1<>A2", true },
			new object[] { "A1<A2", true },
			new object[] { "A1>A2", false },
			new object[] { "A1<=A2", true },
			new object[] { "A1>=A2", false },
			new object[] { "A1*10%", 0.2 },
			new object[] { "-A1", -2.0 },
			new object[] { "+A2", 3.0 },
			new object[] { "IF(A1>A2;1;2)", 2.0 },
			new object[] { "IF(A1<A2;\"yes\")", "yes" },
			new object[] { "IF(A1>A2;\"yes\")", false },
			new object[] { "SUM(A1:A2)", 5.0 },
			new object[] { "SUM(A1;A2;1)", 6.0 },
			new object[] { "SUM(A2)", 3.0 },
			new object[] { "TIME(12;30;0)", 0.5 + 0.5 / 24 },
			new object[] { "FALSE()", false },
			new object[] { "TAN(A3)", Math.Tan(0.5) },
			new object[] { "PI()", Math.PI },
			new object[] { "SUBSTITUTE(A6;\"b\";\"x\")", "axc" },
			new object[] { "TIMEVALUE(A7)", 0.5 },
			new object[] { "SLN(A4;100;9)", 100.0 },
			new object[] { "ROUNDUP(PI();2)", 3.15 },
			new object[] { "A1/0", "#DIV/0!" },
		};

		public FormulaTests()
		{
			Licence.Verified();
		}

		static ExcelWorkbook Read(string name)
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
			return name.EndsWith(".xls") ? ExcelWorkbook.ReadXLS(path) : ExcelWorkbook.ReadXLSX(path);
		}

		static void AssertValue(object expected, object actual, string where)
		{
			if (expected is double)
				Assert.True(actual is double && Math.Abs((double)expected - (double)actual) < 1e-12,
					where + ": expected " + expected + ", got " + actual);
			else
				Assert.True(Equals(expected, actual), where + ": expected " + expected + ", got " + actual);
		}

		/// <summary>
		/// A sheet with numbers and a text in column A for the formulas of a test.
		/// </summary>
		static ExcelWorksheet NewSheet(params object[] columnA)
		{
			ExcelWorkbook workbook = new ExcelWorkbook();
			ExcelWorksheet sheet = workbook.Worksheets.Add("Sheet1");
			workbook.Worksheets.Add("Sheet2");
			for (int row = 0; row < columnA.Length; row++)
				sheet.Cells[row, 0].Value = columnA[row];
			return sheet;
		}

		static object Compute(string formula, ExcelWorksheet sheet)
		{
			return FormulaParser.Calculate(FormulaParser.StringToRPN(formula, sheet), sheet);
		}

		[Theory]
		[InlineData("Formulas.xls")]
		[InlineData("Formulas.xlsx")]
		public void ReadingRecalculatesEachFormula(string name)
		{
			ExcelWorksheet sheet = Read(name).Worksheets[0];
			for (int row = 0; row < ColumnB.Length; row++)
			{
				BasicExcelCell cell = sheet.Cells[row, 1];
				string text = (string)ColumnB[row][0];
				// LibreOffice writes FALSE() into an .xls as the constant FALSE.
				if (text == "FALSE()" && name.EndsWith(".xls"))
					text = "FALSE";
				Assert.Equal(text, cell._FormulaString);
				AssertValue(ColumnB[row][1], cell.Value, "B" + (row + 1));
			}
		}

		[Theory]
		[InlineData("Formulas.xls")]
		[InlineData("Formulas.xlsx")]
		public void SharedFormulaComputesEachCellOfItsRange(string name)
		{
			// C1:C5 hold the shared formula A1*2 and E1:E4 SUM(A1:A2)+C1+$A$1-2, after an empty D.
			ExcelWorksheet sheet = Read(name).Worksheets[0];
			double[] columnA = { 2, 3, 0.5, 1000, 4 };
			for (int row = 0; row < 5; row++)
			{
				Assert.Equal("A" + (row + 1) + "*2", sheet.Cells[row, 2]._FormulaString);
				AssertValue(columnA[row] * 2, sheet.Cells[row, 2].Value, "C" + (row + 1));
			}
			for (int row = 0; row < 4; row++)
			{
				Assert.Equal("SUM(A" + (row + 1) + ":A" + (row + 2) + ")+C" + (row + 1) + "+$A$1-2", sheet.Cells[row, 4]._FormulaString);
				AssertValue(columnA[row] + columnA[row + 1] + columnA[row] * 2, sheet.Cells[row, 4].Value, "E" + (row + 1));
			}
			// F1 is C5+1, computed before C5: C5's new value computes it again.
			AssertValue(9.0, sheet.Cells[0, 5].Value, "F1");
		}

		[Fact]
		public void SharedFormulaWithConstantsOrBeyondRow32768()
		{
			// SharedFormulas.xls (LibreOffice): A1:A3 hold 1, 2, 3; B1:D3 and B40001:B40003 the shared
			// formulas below, whose constants hold the bytes 0x2C and 0x3A.
			ExcelWorksheet sheet = Read("SharedFormulas.xls").Worksheets[0];
			for (int row = 0; row < 3; row++)
			{
				string a = "A" + (row + 1);
				Assert.Equal(a + "&\";,\"", sheet.Cells[row, 1]._FormulaString);
				Assert.Equal("58+" + a, sheet.Cells[row, 2]._FormulaString);
				Assert.Equal("IF(" + a + ">1;" + a + ";44)", sheet.Cells[row, 3]._FormulaString);
				Assert.Equal(a + "*2", sheet.Cells[row + 40000, 1]._FormulaString);
				AssertValue(2.0 * (row + 1), sheet.Cells[row + 40000, 1].Value, "B" + (row + 40001));
			}
		}

		[Theory]
		[InlineData("Formulas.xls")]
		[InlineData("Formulas.xlsx")]
		public void FormulaThatCannotBeComputedKeepsItsCachedValue(string name)
		{
			ExcelWorksheet sheet = Read(name).Worksheets[0];
			// B30 ABS(-3): a function that is not registered.
			Assert.False(sheet.Cells[29, 1].IsFormula);
			AssertValue(3.0, sheet.Cells[29, 1].Value, "B30");
			// B31 refers to a sheet that is not there.
			Assert.False(sheet.Cells[30, 1].IsFormula);
			Assert.Equal("#REF!", Convert.ToString(sheet.Cells[30, 1].Value));
		}

		[Fact]
		public void ReferenceToMissingSheetKeepsCachedValue()
		{
			ExcelWorksheet sheet = NewSheet(1.0);
			BasicExcelCell cell = sheet.Cells[0, 1];
			// tRef3dV to A1 through EXTERNSHEET entry 7, which the workbook does not have.
			cell.RPN = new byte[] { 0x5A, 7, 0, 0, 0, 0, 0xC0 };
			cell._Value = 42.0;
			sheet.ParentWbook.RecountFormulas();
			Assert.False(cell.IsFormula);
			Assert.Equal(42.0, cell.Value);
		}

		[Theory]
		[InlineData("A1+A2*2")]
		[InlineData("(A1+A2)/$A$1")]
		[InlineData("-A$1%&B2")]
		[InlineData("A1<>B1")]
		[InlineData("SUM(A1:B2)")]
		[InlineData("SUM(A1;$B$2;3.5)")]
		[InlineData("IF(A1>=0;\"y\";\"n\")")]
		[InlineData("TIME(12;30;0)")]
		[InlineData("SUBSTITUTE(A1;\"ä\";\"b\";2)")]
		[InlineData("ROUNDUP(PI();2)*TAN(A1)")]
		[InlineData("FALSE")]
		[InlineData("'Sheet2'!B3*2")]
		public void StringToRpnAndBackGivesTheFormula(string formula)
		{
			ExcelWorksheet sheet = NewSheet();
			byte[] rpn = FormulaParser.StringToRPN(formula, sheet);
			Assert.Equal(formula, FormulaParser.RPNToString(rpn, sheet.ParentWbook));
		}

		[Theory]
		[InlineData("36+A2", "36+A3")]
		[InlineData("10.25+A2", "10.25+A3")]
		public void InsertingARowMovesOnlyTheReferences(string formula, string expected)
		{
			// The constants 36 and 10.25 hold the byte 0x24 of a cell reference.
			ExcelWorksheet sheet = NewSheet();
			byte[] rpn = FormulaParser.StringToRPN(formula, sheet);
			FormulaParser.ReplaceRef(ref rpn, 0, true, true);
			Assert.Equal(expected, FormulaParser.RPNToString(rpn, sheet.ParentWbook));
		}

		[Fact]
		public void RangeOfAnXlsMemFuncTokenKeepsItsDollarSigns()
		{
			// tMemFunc holding tRef A1, tRef $B$2 and the range operator, then tInt 1 and +.
			byte[] rpn = { 0x29, 11, 0, 0x24, 0, 0, 0, 0xC0, 0x24, 1, 0, 1, 0, 0x11, 0x1E, 1, 0, 0x03 };
			Assert.Equal("A1:$B$2+1", FormulaParser.RPNToString(rpn, NewSheet().ParentWbook));
		}

		[Theory]
		[InlineData("2*(1*2+3)", 10.0)]
		[InlineData("7-2-1", 4.0)]
		[InlineData("--3", 3.0)]
		[InlineData("-2^2", 4.0)]
		[InlineData("50%-1", -0.5)]
		[InlineData("\"ä\"&\"b\"", "äb")]
		[InlineData("SUBSTITUTE(\"a(b\";\"(\";\"-\")", "a-b")]
		public void OperatorsComputeAsExcel(string formula, object expected)
		{
			AssertValue(expected, Compute(formula, null), formula);
		}

		[Theory]
		[InlineData(5.0, "IF(A1>2;\"big\";\"small\")", "big")]
		[InlineData(1.0, "IF(A1>2;\"big\";\"small\")", "small")]
		[InlineData(5.0, "IF(A1>2;\"big\")", "big")]
		[InlineData(1.0, "IF(A1>2;\"big\")", false)]
		[InlineData(0.0, "IF(A1;1;2)", 2.0)]
		[InlineData("x", "IF(A1;1;2)", "#VALUE!")]
		[InlineData(1.0, "IF(A2>=0;1;2)", 1.0)]
		[InlineData(1.0, "IF(A2>0;1;2)", 2.0)]
		[InlineData(5.0, "IF(A1>2;\"a;b\";\"c,d\")", "a;b")]
		public void IfTakesTwoOrThreeArguments(object a1, string formula, object expected)
		{
			AssertValue(expected, Compute(formula, NewSheet(a1)), formula);
		}

		[Fact]
		public void SumOverRangeAndOverOneCell()
		{
			ExcelWorksheet sheet = NewSheet(1.0, 2.0, "x", "#N/A");
			// One argument is the tAttrSum form (0x19 0x10), several a call of function 4.
			byte[] range = FormulaParser.StringToRPN("SUM(A1:A3)", sheet);
			Assert.Equal(new byte[] { 0x19, 0x10, 0, 0 }, range.Skip(range.Length - 4).ToArray());
			AssertValue(3.0, FormulaParser.Calculate(range, sheet), "SUM(A1:A3)");
			AssertValue(2.0, Compute("SUM(A2)", sheet), "SUM(A2)");
			AssertValue(7.0, Compute("SUM(A1;A2;4)", sheet), "SUM(A1;A2;4)");
			AssertValue("#N/A", Compute("SUM(A1:A4)", sheet), "SUM(A1:A4)");
		}

		[Fact]
		public void SpaceAndVolatileTokensOfAnXlsFormulaAreSkipped()
		{
			// 1 tAttrSpace + tAttrVolatile 2 tAttrSpace +
			byte[] rpn = { 0x1E, 1, 0, 0x19, 0x41, 0, 1, 0x1E, 2, 0, 0x19, 0x40, 0, 1, 0x03 };
			Assert.Equal(3.0, FormulaParser.Calculate(rpn, null));
		}
	}
}
