using System;
using System.Collections.Generic;
using System.Drawing;

namespace BELLAVAN.Spreadsheet
{
	/// <summary>
	/// Provides access to cell borders format.
	/// </summary>
	public class ExcelCellBorders
	{
		#region Private Fields

		internal BasicExcelCell parentCell;
		internal TypeOfBorderLine leftLineStyle, rightLineStyle, topLineStyle, bottomLineStyle, diagonalLineStyle;
		internal Color leftLineColor, rightLineColor;
		internal TypeOfDiagonal diagonal;
		internal Color topLineColor, bottomLineColor, diagonalLineColor;

		#endregion

		#region Constructors
		/// <summary>
		/// Initialize instance of ExcelCellBorder class.
		/// </summary>
		/// <param name="xf">Xf record representing cell borders.</param>
		/// <param name="parentCell">Object of type BasicExcelCell representing cell in spreadsheet.</param>
		internal ExcelCellBorders(XF xf, BasicExcelCell parentCell)
		{
			// Every property setter uses parentCell to find the merged range, so it must be the
			// cell these borders belong to.
			this.parentCell = parentCell;
			leftLineColor = xf.LeftLineColor;
			// The XF style and diagonal values are cast to the enums unchecked. An undefined
			// number is kept as is.
			leftLineStyle = (TypeOfBorderLine)xf.LeftLineStyle;
			rightLineColor = xf.RightLineColor;
			rightLineStyle = (TypeOfBorderLine)xf.RightLineStyle;
			topLineColor = xf.TopLineColor;
			topLineStyle = (TypeOfBorderLine)xf.TopLineStyle;
			bottomLineColor = xf.BottomLineColor;
			bottomLineStyle = (TypeOfBorderLine)xf.BottomLineStyle;
			diagonal = (TypeOfDiagonal)xf.Diagonal;
			diagonalLineColor = xf.DiagonalLineColor;
			diagonalLineStyle = (TypeOfBorderLine)xf.DiagonalLineStyle;
		}

		/// <summary>
		/// Initialize instance of ExcelCellBorders class as copy of protype.
		/// </summary>
		/// <param name="prototip">Instance of ExcelCellBorders class which must be copied.</param>
		/// <param name="parentCell">Object of type BasicExcelCell representing cell in spreadsheet.</param>
		internal ExcelCellBorders(ExcelCellBorders prototip, BasicExcelCell parentCell)
		{
			// Copies every line field from the prototype and binds the copy to the new cell. The
			// two objects then change independently.
			this.parentCell = parentCell;
			bottomLineColor = prototip.bottomLineColor;
			bottomLineStyle = prototip.bottomLineStyle;
			leftLineColor = prototip.leftLineColor;
			leftLineStyle = prototip.leftLineStyle;
			rightLineColor = prototip.rightLineColor;
			rightLineStyle = prototip.rightLineStyle;
			topLineColor = prototip.topLineColor;
			topLineStyle = prototip.topLineStyle;
			diagonal = prototip.diagonal;
			diagonalLineColor = prototip.diagonalLineColor;
			diagonalLineStyle = prototip.diagonalLineStyle;
		}


		#endregion

		#region Private methods

		/// <summary>
		/// Returns the merged range row by row, so the cell at row r, column c sits at index r *
		/// numOfColumn + c. For a 3x2 range the left edge is 0, 2, 4, the right edge is 1, 3, 5,
		/// the top is 0..1 and the bottom is 4..5.
		/// </summary>
		private List<BasicExcelCell> GetMergedCell(out int numOfRow, out int numOfColumn)
		{
			int firstRow = parentCell.MergedCells.FirstRow;
			int firstColumn = parentCell.MergedCells.FirstColumn;
			int lastRow = parentCell.MergedCells.LastRow;
			int lastColumn = parentCell.MergedCells.LastColumn;
			numOfRow = lastRow - firstRow + 1;
			numOfColumn = lastColumn - firstColumn + 1;
			List<BasicExcelCell> cellsArray = new List<BasicExcelCell>();
			for (int i = firstRow; i <= lastRow; i++)
				for (int j = firstColumn; j <= lastColumn; j++)
				{
					cellsArray.Add(parentCell.ParentWsheet.Rows[i][j]);
				}

			return cellsArray;
		}

		#endregion

		#region ExcelCellBorders properties

		/// <summary>
		/// Gets or sets color of left cell line.
		/// </summary>
		public Color LeftLineColor
		{
			get
			{
				return leftLineColor;
			}

			set
			{
				// In a merged range only the cells on the range's left edge get the value, through
				// each cell's own Style.Borders. Inner cells keep their left line.
				if (parentCell.IsMerged)
				{
					int numOfRow, numOfColumn;
					List<BasicExcelCell> cellsArray = GetMergedCell(out numOfRow, out numOfColumn);
					for (int i = 0; i < numOfRow; i++)
					{
						cellsArray[i * numOfColumn].Style.Borders.leftLineColor = value;
					}
				}
				else
					leftLineColor = value;
			}

		}

		/// <summary>
		/// Gets or sets style of left cell line.
		/// </summary>
		public TypeOfBorderLine LeftLineStyle
		{
			get
			{
				return leftLineStyle;
			}
			set
			{
				if (parentCell.IsMerged)
				{
					int numOfRow, numOfColumn;
					List<BasicExcelCell> cellsArray = GetMergedCell(out numOfRow, out numOfColumn);
					for (int i = 0; i < numOfRow; i++)
					{
						cellsArray[i * numOfColumn].Style.Borders.leftLineStyle = value;
					}
				}
				else
					leftLineStyle = value;
			}
		}

		/// <summary>
		/// Gets or sets color of right cell line.
		/// </summary>
		public Color RightLineColor
		{
			get
			{
				return rightLineColor;
			}
			set
			{
				if (parentCell.IsMerged)
				{
					int numOfRow, numOfColumn;
					List<BasicExcelCell> cellsArray = GetMergedCell(out numOfRow, out numOfColumn);
					for (int i = 0; i < numOfRow; i++)
					{
						// The last cell of each row (index i * numOfColumn + numOfColumn - 1) is
						// the right edge of the merged range.
						cellsArray[i * numOfColumn + (numOfColumn - 1)].Style.Borders.rightLineColor = value;
					}
				}
				else
					rightLineColor = value;
			}
		}
		/// <summary>
		/// Gets or sets style of right cell line.
		/// </summary>
		public TypeOfBorderLine RightLineStyle
		{
			get
			{
				return rightLineStyle;
			}
			set
			{
				if (parentCell.IsMerged)
				{
					int numOfRow, numOfColumn;
					List<BasicExcelCell> cellsArray = GetMergedCell(out numOfRow, out numOfColumn);
					for (int i = 0; i < numOfRow; i++)
					{
						cellsArray[i * numOfColumn + (numOfColumn - 1)].Style.Borders.rightLineStyle = value;
					}
				}
				else
					rightLineStyle = value;
			}
		}

		/// <summary>
		/// Gets or sets color of top cell line.
		/// </summary>
		public Color TopLineColor
		{
			get
			{
				return topLineColor;
			}
			set
			{
				if (parentCell.IsMerged)
				{
					int numOfRow, numOfColumn;
					List<BasicExcelCell> cellsArray = GetMergedCell(out numOfRow, out numOfColumn);
					// The top edge is the first numOfColumn entries, the cells of the first row.
					for (int i = 0; i < numOfColumn; i++)
					{
						cellsArray[i].Style.Borders.topLineColor = value;
					}
				}
				else
					topLineColor = value;
			}
		}

		/// <summary>
		/// Gets or sets style of top cell line.
		/// </summary>
		public TypeOfBorderLine TopLineStyle
		{
			get
			{
				return topLineStyle;
			}
			set
			{
				if (parentCell.IsMerged)
				{
					int numOfRow, numOfColumn;
					List<BasicExcelCell> cellsArray = GetMergedCell(out numOfRow, out numOfColumn);
					for (int i = 0; i < numOfColumn; i++)
					{
						cellsArray[i].Style.Borders.topLineStyle = value;
					}
				}
				else
					topLineStyle = value;
			}
		}

		/// <summary>
		/// Gets or sets color of bottom cell style.
		/// </summary>
		public Color BottomLineColor
		{
			get
			{
				return bottomLineColor;
			}
			set
			{
				if (parentCell.IsMerged)
				{
					int numOfRow, numOfColumn;
					List<BasicExcelCell> cellsArray = GetMergedCell(out numOfRow, out numOfColumn);
					// The bottom edge runs from the start of the last row to the end of the list.
					// For 3 rows of 2 that is indices 4 and 5.
					int start = (numOfRow - 1) * numOfColumn;
					int count = numOfRow * numOfColumn;
					for (int i = start; i < count; i++)
					{
						cellsArray[i].Style.Borders.bottomLineColor = value;
					}
				}
				else
					bottomLineColor = value;
			}
		}

		/// <summary>
		/// Gets or sets style of bottom cell line.
		/// </summary>
		public TypeOfBorderLine BottomLineStyle
		{
			get
			{
				return bottomLineStyle;
			}
			set
			{
				if (parentCell.IsMerged)
				{
					int numOfRow, numOfColumn;
					List<BasicExcelCell> cellsArray = GetMergedCell(out numOfRow, out numOfColumn);
					int start = (numOfRow - 1) * numOfColumn;
					int count = numOfRow * numOfColumn;
					for (int i = start; i < count; i++)
					{
						cellsArray[i].Style.Borders.bottomLineStyle = value;
					}
				}
				else
					bottomLineStyle = value;
			}
		}

		/// <summary>
		/// Gets or sets diagonal type of the cell.
		/// </summary>
		public TypeOfDiagonal Diagonal
		{
			get
			{
				return diagonal;
			}
			set
			{
				// A diagonal goes to every cell of a merged range, not only to the edge cells as
				// the side lines do.
				if (parentCell.IsMerged)
				{
					int numOfRow, numOfColumn;
					List<BasicExcelCell> cellsArray = GetMergedCell(out numOfRow, out numOfColumn);
					foreach (BasicExcelCell cell in cellsArray)
					{
						cell.Style.Borders.diagonal = value;
					}
				}
				else
					diagonal = value;
			}
		}

		/// <summary>
		/// Gets or sets style of diagonal line of the cell.
		/// </summary>
		public TypeOfBorderLine DiagonalLineStyle
		{
			get
			{
				return diagonalLineStyle;
			}
			set
			{
				if (parentCell.IsMerged)
				{
					int numOfRow, numOfColumn;
					List<BasicExcelCell> cellsArray = GetMergedCell(out numOfRow, out numOfColumn);
					foreach (BasicExcelCell cell in cellsArray)
					{
						cell.Style.Borders.diagonalLineStyle = value;
					}
				}
				else
					diagonalLineStyle = value;
			}
		}

		/// <summary>
		/// Gets or sets color of diagonal line of the cell.
		/// </summary>
		public Color DiagonalLineColor
		{
			get
			{
				return diagonalLineColor;
			}
			set
			{
				if (parentCell.IsMerged)
				{
					int numOfRow, numOfColumn;
					List<BasicExcelCell> cellsArray = GetMergedCell(out numOfRow, out numOfColumn);
					foreach (BasicExcelCell cell in cellsArray)
					{
						cell.Style.Borders.diagonalLineColor = value;
					}
				}
				else
					diagonalLineColor = value;
			}
		}

		#endregion

		/// <summary>
		/// Tests whether ExcelCellBorders objects equal.
		/// </summary>
		/// <param name="lhs">Instance of ExcelCellBorders class.</param>
		/// <param name="rhs">Instance of ExcelCellBorders class.</param>
		/// <returns>True if objects iqual, false otherwise.</returns>
		public static bool operator ==(ExcelCellBorders lhs, ExcelCellBorders rhs)
		{
			if (ReferenceEquals(lhs, rhs))
				return true;
			if (ReferenceEquals(lhs, null) || ReferenceEquals(rhs, null))
				return false;
			// Colours are compared on R, G and B only. Two colours that differ only in alpha or in
			// their known-colour name count as equal.
			if (lhs.leftLineColor.R != rhs.leftLineColor.R)
				return false;

			if (lhs.leftLineColor.G != rhs.leftLineColor.G)
				return false;

			if (lhs.leftLineColor.B != rhs.leftLineColor.B)
				return false;

			if (lhs.leftLineStyle != rhs.leftLineStyle)
				return false;

			if (lhs.rightLineColor.R != rhs.rightLineColor.R)
				return false;

			if (lhs.rightLineColor.G != rhs.rightLineColor.G)
				return false;

			if (lhs.rightLineColor.B != rhs.rightLineColor.B)
				return false;

			if (lhs.rightLineStyle != rhs.rightLineStyle)
				return false;

			if (lhs.topLineColor.R != rhs.topLineColor.R)
				return false;

			if (lhs.topLineColor.G != rhs.topLineColor.G)
				return false;

			if (lhs.topLineColor.B != rhs.topLineColor.B)
				return false;

			if (lhs.topLineStyle != rhs.topLineStyle)
				return false;

			if (lhs.bottomLineColor.R != rhs.bottomLineColor.R)
				return false;

			if (lhs.bottomLineColor.G != rhs.bottomLineColor.G)
				return false;

			if (lhs.bottomLineColor.B != rhs.bottomLineColor.B)
				return false;

			if (lhs.bottomLineStyle != rhs.bottomLineStyle)
				return false;

			// Diagonal type, style and colour must all match, just like the four side lines.
			if (lhs.diagonal != rhs.diagonal)
				return false;

			if (lhs.diagonalLineColor.R != rhs.diagonalLineColor.R)
				return false;

			if (lhs.diagonalLineColor.G != rhs.diagonalLineColor.G)
				return false;

			if (lhs.diagonalLineColor.B != rhs.diagonalLineColor.B)
				return false;

			if (lhs.diagonalLineStyle != rhs.diagonalLineStyle)
				return false;

			return true;
		}

		/// <summary>
		/// Tests whether ExcelCellBorders objects not equal.
		/// </summary>
		/// <param name="lhs">Instance of ExcelCellBorders class.</param>
		/// <param name="rhs">Instance of ExcelCellBorders class.</param>
		/// <returns>True if objects not iqual, false otherwise.</returns>
		public static bool operator !=(ExcelCellBorders lhs, ExcelCellBorders rhs)
		{
			// Defined through == so the two operators can never disagree.
			if (lhs == rhs) return false;
			else return true;
		}

		/// <summary>
		/// Tests whether ExcelCellBorders instance equal obj.
		/// </summary>
		/// <param name="obj">Instance of ExcelCellBorders class.</param>
		/// <returns>True if objects equal, false otherwise.</returns>
		public override bool Equals(object obj)
		{
			ExcelCellBorders cellBordersForEqual;
			try
			{
				// Any object that is not an ExcelCellBorders makes the cast throw, and the result
				// is then false; a null obj casts to null and compares unequal to this.
				cellBordersForEqual = (ExcelCellBorders)obj;
			}
			catch (Exception)
			{
				return false;
			}
			return this == cellBordersForEqual;

		}

		/// <summary>
		/// Calculate hash code for ExcelCellBorders object.
		/// </summary>
		/// <returns>Hash code of ExcelCellBorders object.</returns>
		public override int GetHashCode()
		{
			// Built from line styles and diagonal type, which == compares too, so equal objects hash alike.
			return (int)leftLineStyle | (int)rightLineStyle << 4 | (int)topLineStyle << 8 | (int)bottomLineStyle << 12
				| (int)diagonalLineStyle << 16 | (int)diagonal << 20;
		}

	}
}
