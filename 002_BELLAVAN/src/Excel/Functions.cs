using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;
using BELLAVAN.Packaging;

namespace BELLAVAN.Spreadsheet
{
	/// <summary>
	/// Functions
	/// </summary>
	internal static partial class Functions
	{
		internal static bool IsInitialized;

		internal static void InitFunctions()
		{
			throw new NotImplementedException();
		}

		internal static int LocId;

		internal static List<Function> FunctionsList;

		internal static double[] ObjectToDouble(object[] p0)
		{
			throw new NotImplementedException();
		}

		internal static bool IsNumber(char p0)
		{
			throw new NotImplementedException();
		}

		internal static bool IsNumber(string p0)
		{
			throw new NotImplementedException();
		}

		internal static bool IsDouble(object p0)
		{
			throw new NotImplementedException();
		}

		internal static bool IsBool(string p0)
		{
			throw new NotImplementedException();
		}

		internal static bool Is2DRef(object p0)
		{
			throw new NotImplementedException();
		}

		internal static bool IsOperator(char p0)
		{
			throw new NotImplementedException();
		}

		internal static byte GetOperatorID(string p0)
		{
			throw new NotImplementedException();
		}

		internal static bool IsFunction(string p0)
		{
			throw new NotImplementedException();
		}

		internal static bool IsWorsheetName(string p0, ExcelWorksheet p1)
		{
			throw new NotImplementedException();
		}

		internal static Function GetFunction(int p0)
		{
			throw new NotImplementedException();
		}

		internal static Function GetFunction(string p0)
		{
			throw new NotImplementedException();
		}

		internal static object Calculate(short p0, object[] p1)
		{
			throw new NotImplementedException();
		}

	}

	/// <summary>
	/// _2DRef
	/// </summary>
	internal partial class _2DRef
	{
		internal _2DRef(int p0)
		{
			throw new NotImplementedException();
		}

		internal int Count;

		internal object this[int p0]
		{
			get { throw new NotImplementedException(); } set { throw new NotImplementedException(); }
		}

	}


	/// <summary>
	/// Base of every worksheet function: its Excel number, names, argument counts and classes.
	/// </summary>
	internal abstract partial class Function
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

		public bool HasName(string name)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Computes the function from its argument values.
		/// </summary>
		public abstract object Calculate(object[] Values);
	}

	/// <summary>
	/// IF(condition, value if true, value if false).
	/// </summary>
	internal partial class FunctionIF : Function
	{
		public FunctionIF(int locationId)
		{
			throw new NotImplementedException();
		}

		public override object Calculate(object[] Values)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// TIME(hour, minute, second).
	/// </summary>
	internal partial class FunctionTIME : Function
	{
		public FunctionTIME(int locationId)
		{
			throw new NotImplementedException();
		}

		public object Calculate(double hour, double minute, double second)
		{
			throw new NotImplementedException();
		}

		public override object Calculate(object[] Values)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// A formula could not be parsed or computed.
	/// </summary>
	internal partial class FormulaException : Exception
	{
		public FormulaException(string message) : base(message) { }
	}

	/// <summary>
	/// An operator or function is missing an operand.
	/// </summary>
	internal partial class NotFoundOperandException : Exception
	{
		public NotFoundOperandException(string message) : base(message) { }
	}

	/// <summary>
	/// A function got an operand it cannot use.
	/// </summary>
	internal partial class OperandOfFunctionException : Exception
	{
		public OperandOfFunctionException(string message) : base(message) { }
	}

	/// <summary>
	/// A cell address in a formula is not valid.
	/// </summary>
	internal partial class AddressOfCellException : Exception
	{
		public AddressOfCellException(string message) : base(message) { }
		public AddressOfCellException(string message, Exception inner) : base(message, inner) { }
	}

	/// <summary>
	/// A formula names a function number that is not known.
	/// </summary>
	internal partial class IdOfFunctionException : Exception
	{
		public IdOfFunctionException(string message) : base(message) { }
	}
}
