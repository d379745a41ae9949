using System;

namespace TaskFramework.Utils.JAMA
{
	/// <summary>
	/// Dense m-by-n matrix of doubles kept as an array of rows.
	/// </summary>
	public class GeneralMatrix
	{
		/// Storage of the matrix, one array per row.
		private double[][] A;

		/// Row and column dimensions.
		private int m, n;

		/// Constructs an m-by-n matrix with every cell set to s.
		public GeneralMatrix(int m, int n, double s)
		{
			this.m = m;
			this.n = n;
			A = new double[m][];
			for (int i = 0; i < m; i++)
			{
				A[i] = new double[n];
				for (int j = 0; j < n; j++)
				{
					A[i][j] = s;
				}
			}
		}

		/// The live storage, so writes through it change the matrix.
		public virtual double[][] Array
		{
			get
			{
				return A;
			}
		}

		/// Sets the cell at row i, column j.
		public virtual void SetElement(int i, int j, double s)
		{
			A[i][j] = s;
		}

		/// The cells of one row, a copy.
		public virtual double[] GetColumnsForRow(int row)
		{
			double[] cells = new double[n];
			for (int j = 0; j < n; j++)
			{
				cells[j] = A[row][j];
			}
			return cells;
		}

		/// The cells of one column, a copy.
		public virtual double[] GetRowsForColumn(int col)
		{
			double[] cells = new double[m];
			for (int i = 0; i < m; i++)
			{
				cells[i] = A[i][col];
			}
			return cells;
		}
	}
}
