using System;
using System.Collections.Generic;
using System.Globalization;

namespace BELLAVAN.Spreadsheet
{
	/// <summary>
	/// The registry of worksheet functions, indexed by Excel's function number, and the helpers the
	/// formula parser uses to classify the parts of a formula.
	/// </summary>
	internal static class Functions
	{
		/// <summary>
		/// True once InitFunctions has filled the registry.
		/// </summary>
		internal static bool IsInitialized;

		/// <summary>
		/// Language of the local function names: 0 English, 1 Norwegian, 2 German, 3 Spanish,
		/// 4 French, 5 Italian, 6 Portuguese (the order of each function's Names table).
		/// </summary>
		internal static int LocId;

		/// <summary>
		/// The registered functions at the index of their Excel function number; other numbers hold null.
		/// </summary>
		internal static List<Function> FunctionsList;

		/// <summary>
		/// The names of TRUE, which is a constant of the parser and not a registered function.
		/// </summary>
		private static readonly string[] TrueNames = { "TRUE", "SANN", "WAHR", "VERDADERO", "VRAI", "VERO", "VERDADEIRO" };

		internal static void InitFunctions()
		{
			Function[] functions = {
				new FunctionIF(LocId), new FunctionSUM(LocId), new FunctionTAN(LocId), new FunctionPI(LocId),
				new FunctionFALSE(LocId), new FunctionTIME(LocId), new FunctionSUBSTITUTE(LocId),
				new FunctionTIMEVALUE(LocId), new FunctionSLN(LocId), new FunctionROUNDUP(LocId) };
			List<Function> list = new List<Function>();
			foreach (Function function in functions)
			{
				while (list.Count <= function.ID)
					list.Add(null);
				list[function.ID] = function;
			}
			FunctionsList = list;
			IsInitialized = true;
		}

		/// <summary>
		/// Converts function arguments to numbers as Excel does: empty is 0, TRUE is 1, FALSE is 0,
		/// text must read as a number.
		/// </summary>
		/// <exception cref="OperandOfFunctionException">An argument is not a number.</exception>
		internal static double[] ObjectToDouble(object[] values)
		{
			double[] numbers = new double[values.Length];
			for (int i = 0; i < values.Length; i++)
			{
				if (values[i] == null || values[i] as string == "")
					numbers[i] = 0;
				else if (IsDouble(values[i]))
					numbers[i] = Convert.ToDouble(values[i], CultureInfo.InvariantCulture);
				else
					throw new OperandOfFunctionException("The argument \"" + values[i] + "\" is not a number.");
			}
			return numbers;
		}

		internal static bool IsNumber(char ch)
		{
			return ch >= '0' && ch <= '9';
		}

		/// <summary>
		/// True when the text is an unsigned whole number.
		/// </summary>
		internal static bool IsNumber(string text)
		{
			if (string.IsNullOrEmpty(text))
				return false;
			foreach (char ch in text)
				if (!IsNumber(ch))
					return false;
			return true;
		}

		/// <summary>
		/// True when the value is a number, a boolean or a text that reads as a number.
		/// </summary>
		internal static bool IsDouble(object value)
		{
			if (value is string)
			{
				double number;
				return double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
			}
			return value is double || value is int || value is short || value is long || value is float ||
				value is decimal || value is byte || value is bool;
		}

		/// <summary>
		/// True when the text names the constant TRUE or FALSE.
		/// </summary>
		internal static bool IsBool(string text)
		{
			return FunctionsList[35].HasName(text) || string.Equals(text, TrueNames[0], StringComparison.OrdinalIgnoreCase) ||
				string.Equals(text, TrueNames[LocId], StringComparison.OrdinalIgnoreCase);
		}

		internal static bool Is2DRef(object value)
		{
			return value is _2DRef;
		}

		/// <summary>
		/// True for the characters of operators and for the closing parenthesis, which the parser
		/// handles with them.
		/// </summary>
		internal static bool IsOperator(char ch)
		{
			return "+-*/^&=<>%)".IndexOf(ch) >= 0;
		}

		/// <summary>
		/// The token number of an operator; "_-" and "_+" are unary minus and plus.
		/// </summary>
		internal static byte GetOperatorID(string text)
		{
			switch (text)
			{
				case "+": return 0x03;
				case "-": return 0x04;
				case "*": return 0x05;
				case "/": return 0x06;
				case "^": return 0x07;
				case "&": return 0x08;
				case "<": return 0x09;
				case "<=": return 0x0A;
				case "=": return 0x0B;
				case ">=": return 0x0C;
				case ">": return 0x0D;
				case "<>": return 0x0E;
				case "_+": return 0x12;
				case "_-": return 0x13;
				case "%": return 0x14;
				case ")": return 0x15;
				default:
					throw new FormulaException("Unknown operator " + text + ".");
			}
		}

		internal static bool IsFunction(string name)
		{
			foreach (Function function in FunctionsList)
				if (function != null && function.HasName(name))
					return true;
			return false;
		}

		/// <summary>
		/// True when the workbook of the worksheet has a worksheet of that name.
		/// </summary>
		internal static bool IsWorsheetName(string name, ExcelWorksheet worksheet)
		{
			foreach (string sheetName in worksheet.ParentWbook.Worksheets.Names)
				if (string.Equals(sheetName, name, StringComparison.OrdinalIgnoreCase))
					return true;
			return false;
		}

		/// <exception cref="IdOfFunctionException">No function of that number is registered.</exception>
		internal static Function GetFunction(int id)
		{
			if (id < 0 || id >= FunctionsList.Count || FunctionsList[id] == null)
				throw new IdOfFunctionException("Function number " + id + " is not known.");
			return FunctionsList[id];
		}

		/// <exception cref="IdOfFunctionException">No function of that name is registered.</exception>
		internal static Function GetFunction(string name)
		{
			foreach (Function function in FunctionsList)
				if (function != null && function.HasName(name))
					return function;
			throw new IdOfFunctionException("Function " + name + " is not known.");
		}

		/// <summary>
		/// Computes a function from its arguments, which come last argument first.
		/// </summary>
		internal static object Calculate(short id, object[] values)
		{
			return GetFunction(id).Calculate(values);
		}
	}

	/// <summary>
	/// The formula side of a cell: whether it holds a formula, the formula cells that read it, and
	/// the computing of its value.
	/// </summary>
	public partial class BasicExcelCell
	{
		/// <summary>
		/// The formula cells whose formulas read this cell.
		/// </summary>
		internal List<BasicExcelCell> UsedInCell;

		/// <summary>
		/// True while the cell's new value is passed on to UsedInCell, which ends a circular reference.
		/// </summary>
		private bool recounting;

		internal bool IsFormula
		{
			get { return _RPN != null && _RPN.Length > 0; }
		}

		/// <summary>
		/// Enters this formula cell in UsedInCell of each cell its formula reads (for a whole
		/// column, FindUsedCells enters it with the column).
		/// </summary>
		internal void FindConnection()
		{
			foreach (BasicExcelCell cell in FormulaParser.FindUsedCells(_RPN, this, ParentWsheet))
			{
				if (cell.UsedInCell == null)
					cell.UsedInCell = new List<BasicExcelCell>();
				if (!cell.UsedInCell.Contains(this))
					cell.UsedInCell.Add(this);
			}
		}

		/// <summary>
		/// Computes the formula into the cell's value (an error value as its text); when the value
		/// changes, the formula cells already computed that read this cell are computed again.
		/// </summary>
		internal void ReCountFormula()
		{
			object value = FormulaParser.Calculate(_RPN, ParentWsheet);
			bool changed = !Equals(value, _Value);
			_Value = value;
			if (!changed || UsedInCell == null || recounting)
				return;
			recounting = true;
			try
			{
				foreach (BasicExcelCell cell in UsedInCell)
					if (cell.IsFormula && cell._FormulaString != null)
						cell.ReCountFormula();
			}
			finally
			{
				recounting = false;
			}
		}
	}

	/// <summary>
	/// The values of a cell range, row by row, as one operand of the evaluation stack.
	/// </summary>
	internal class _2DRef
	{
		private readonly object[] values;

		internal _2DRef(int count)
		{
			values = new object[count];
		}

		internal int Count { get { return values.Length; } }

		internal object this[int index]
		{
			get { return values[index]; }
			set { values[index] = value; }
		}
	}

	/// <summary>
	/// Base of every worksheet function: its Excel number, names, argument counts and classes.
	/// </summary>
	internal abstract class Function
	{
		protected short _ID;
		protected string _Name;
		protected byte _MinPar;
		protected byte _MaxPar;
		protected char _RetClass;
		protected char[] _ParamClass;

		/// <summary>
		/// The function's name in the language that Functions.LocId selects.
		/// </summary>
		public string LocalName;

		public string Name { get { return _Name; } }
		public short ID { get { return _ID; } }
		public byte NumOfArgMax { get { return _MaxPar; } }
		public char[] ParamClass { get { return _ParamClass; } }
		public char RetClass { get { return _RetClass; } }

		/// <summary>
		/// True when the function takes a variable number of arguments.
		/// </summary>
		public bool IsFuncVar { get { return _MinPar != _MaxPar; } }

		/// <summary>
		/// True when the name, in any case, is the English or the local name of the function.
		/// </summary>
		public bool HasName(string name)
		{
			return string.Equals(name, _Name, StringComparison.OrdinalIgnoreCase) ||
				string.Equals(name, LocalName, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Computes the function from its argument values, which come last argument first.
		/// </summary>
		public abstract object Calculate(object[] Values);
	}

	#region Functions

	/// <summary>
	/// IF(condition, value if true[, value if false]).
	/// </summary>
	internal class FunctionIF : Function
	{
		public FunctionIF(int locationId)
		{
			string[] Names = { "IF", "HVIS", "WENN", "SI", "SI", "SE", "SE" };
			_ID = 1;
			_Name = "IF";
			LocalName = Names[locationId];
			_MinPar = 2;
			_MaxPar = 3;
			_RetClass = 'R';
			_ParamClass = new char[] { 'V', 'R', 'R' };
		}

		/// <summary>
		/// The second argument when the condition holds, else the third, or FALSE without one.
		/// </summary>
		/// <exception cref="OperandOfFunctionException">The condition is a text other than TRUE or FALSE.</exception>
		public override object Calculate(object[] Values)
		{
			object condition = Values[Values.Length - 1];
			bool holds;
			if (condition is bool)
				holds = (bool)condition;
			else if (condition is string && !Functions.IsDouble(condition) && (string)condition != "")
			{
				if (!Functions.IsBool((string)condition))
					throw new OperandOfFunctionException("The condition of IF is not a truth value.");
				holds = !Functions.FunctionsList[35].HasName((string)condition);
			}
			else
				holds = Functions.ObjectToDouble(new object[] { condition })[0] != 0;
			if (holds)
				return Values[Values.Length - 2];
			return Values.Length == 3 ? Values[0] : false;
		}
	}

	/// <summary>
	/// SUM(number1, ...): the sum of the numbers; texts and booleans of ranges are left out.
	/// </summary>
	internal class FunctionSUM : Function
	{
		public FunctionSUM(int locationId)
		{
			string[] Names = { "SUM", "SUMMER", "SUMME", "SUMA", "SOMME", "SOMMA", "SOMA" };
			_ID = 4;
			_Name = "SUM";
			LocalName = Names[locationId];
			_MinPar = 1;
			_MaxPar = 30;
			_RetClass = 'V';
			_ParamClass = new char[_MaxPar];
			for (int i = 0; i < _MaxPar; i++)
				_ParamClass[i] = 'R';
		}

		/// <summary>
		/// The sum of the numeric values; an error value among them is the result.
		/// </summary>
		public override object Calculate(object[] Values)
		{
			double sum = 0;
			foreach (object value in Values)
			{
				if (value is string)
				{
					if (BOOLERR.ErrorCode((string)value) >= 0)
						return value;
				}
				else if (!(value is bool) && Functions.IsDouble(value))
					sum += Convert.ToDouble(value, CultureInfo.InvariantCulture);
			}
			return sum;
		}
	}

	/// <summary>
	/// TIME(hour, minute, second): the time as a fraction of a day.
	/// </summary>
	internal class FunctionTIME : Function
	{
		public FunctionTIME(int locationId)
		{
			string[] Names = { "TIME", "TID", "ZEIT", "NSHORA", "TEMPS", "ORARIO", "TEMPO" };
			_ID = 66;
			_Name = "TIME";
			LocalName = Names[locationId];
			_MinPar = 3;
			_MaxPar = 3;
			_RetClass = 'V';
			_ParamClass = new char[] { 'V', 'V', 'V' };
		}

		/// <summary>
		/// The whole hours, minutes and seconds as a fraction of a day, past whole days dropped.
		/// </summary>
		/// <exception cref="OverflowException">The time is negative (#NUM!).</exception>
		public object Calculate(double hour, double minute, double second)
		{
			double seconds = Math.Truncate(hour) * 3600 + Math.Truncate(minute) * 60 + Math.Truncate(second);
			if (seconds < 0)
				throw new OverflowException("TIME gives a negative time.");
			return (seconds % 86400) / 86400;
		}

		public override object Calculate(object[] Values)
		{
			double[] numbers = Functions.ObjectToDouble(Values);
			return Calculate(numbers[2], numbers[1], numbers[0]);
		}
	}

	/// <summary>
	/// FALSE(): the boolean FALSE.
	/// </summary>
	internal class FunctionFALSE : Function
	{
		public FunctionFALSE(int locationId)
		{
			string[] Names = { "FALSE", "USANN", "FALSCH", "FALSO", "FAUX", "FALSO", "FALSO" };
			_ID = 35;
			_Name = "FALSE";
			LocalName = Names[locationId];
			_MinPar = 0;
			_MaxPar = 0;
			_RetClass = 'V';
			_ParamClass = new char[0];
		}

		public override object Calculate(object[] Values)
		{
			return false;
		}
	}

	#endregion

	#region Exceptions

	/// <summary>
	/// A formula could not be parsed or computed.
	/// </summary>
	internal class FormulaException : Exception
	{
		public FormulaException(string message) : base(message) { }
	}

	/// <summary>
	/// An operator or function is missing an operand.
	/// </summary>
	internal class NotFoundOperandException : Exception
	{
		public NotFoundOperandException(string message) : base(message) { }
	}

	/// <summary>
	/// A function got an operand it cannot use.
	/// </summary>
	internal class OperandOfFunctionException : Exception
	{
		public OperandOfFunctionException(string message) : base(message) { }
	}

	/// <summary>
	/// A cell address in a formula is not valid.
	/// </summary>
	internal class AddressOfCellException : Exception
	{
		public AddressOfCellException(string message) : base(message) { }
		public AddressOfCellException(string message, Exception inner) : base(message, inner) { }
	}

	/// <summary>
	/// A formula names a function that is not registered.
	/// </summary>
	internal class IdOfFunctionException : Exception
	{
		public IdOfFunctionException(string message) : base(message) { }
	}

	#endregion
}
