using System;
using System.Collections.Generic;
using TaskFramework.Core;
using TaskFramework.Utils.JAMA;

namespace TaskFramework.Utils
{
    public static class TaskUtils
    {
		/// <summary>
		/// Generates a unique identifier.
		/// </summary>
        public static string GenerateUniqueID()
        {
            return Guid.NewGuid().ToString();
        }

		/// <summary>
		/// Optimizes the size of the dependency matrix to avoid unnecessary memory usage.
		/// </summary>
		/// <returns>The optimized dependency matrix.</returns>
		/// <param name="graph">The dependency matrix.</param>
		/// <param name="numberOfSubLordevelSyncTasks">Number of Lordevel sync sub tasks.</param>
        public static DependencyMatrix OptimizeDependencyMatrixSize(DependencyMatrix graph, int numberOfSubLordevelSyncTasks)
        {
            // A null graph is passed back unchanged.
            if (graph != null)
            {
                return graph.GetSubMatrix(numberOfSubLordevelSyncTasks);
            }
            return graph;
        }

		/// <summary>
		/// Generates dependent node indices for sub-Lordevel sync tasks.
		/// </summary>
		/// <returns>The dependent node indices.</returns>
		/// <param name="indexOfSubLordevelSyncTask">Index of sub-Lordevel sync task.</param>
		/// <param name="dependencyGraph">Dependency graph.</param>
		public static List<int> GetDependentNodeIndices(int indexOfSubLordevelSyncTask, DependencyMatrix dependencyGraph)
        {
            // A negative index yields null rather than an empty list, so callers must check for
            // both.
            if (indexOfSubLordevelSyncTask < 0)
            {
                return null;
            }
            return GetDependentNodes(indexOfSubLordevelSyncTask, dependencyGraph);
        }

		/// <summary>
		/// Gets the dependent nodes for a given sub-Lordevel sync task.
		/// </summary>
		/// <returns>The dependent nodes.</returns>
		/// <param name="indexOfSubLordevelSyncTask">Index of sub-Lordevel sync task.</param>
		/// <param name="matrix">Dependency matrix.</param>
		public static List<int> GetDependentNodes(int indexOfSubLordevelSyncTask, DependencyMatrix matrix)
        {

            List<int> dependentNodeIndices = new List<int>();
            //Get all the columns that have 1 for the given row
            double[] row = matrix.GetColumnsForRow(indexOfSubLordevelSyncTask);
            for (int i = 0; i < row.Length; ++i)
            {
                if (row[i] == 1.0)
                {
                    dependentNodeIndices.Add(i);
                }
            }
            return dependentNodeIndices;
        }

		/// <summary>
		/// Gets the prerequisite nodes for a given sub-Lordevel sync task.
		/// </summary>
		/// <returns>The prerequisite nodes.</returns>
		/// <param name="indexOfSubLordevelSyncTask">Index of sub-Lordevel sync task.</param>
		/// <param name="matrix">Dependency matrix.</param>
		public static List<int> GetPreRequisiteNodes(int indexOfSubLordevelSyncTask, DependencyMatrix matrix)
        {

            List<int> preReqNodeIndices = new List<int>();
            double[] row = matrix.GetRowsForColumn(indexOfSubLordevelSyncTask);
            for (int i = 0; i < row.Length; ++i)
            {
                if (row[i] == 1.0)
                {
                    preReqNodeIndices.Add(i);
                }
            }
            return preReqNodeIndices;
        }

		/// <summary>
		/// Gets the node indices of all the leaf sub-Lordevel sync tasks.
		/// </summary>
		/// <returns>The leaf nodes.</returns>
		/// <param name="matrix">Dependency matrix.</param>
		public static List<int> GetLeafNodes(DependencyMatrix matrix)
        {
            List<int> leafNodedIndices = new List<int>();
            for (int rowIndex = 0; rowIndex < matrix.NumberOfNodes; ++rowIndex)
            {
                int rowSum = 0;
                double[] row = matrix.GetColumnsForRow(rowIndex);
                for (int i = 0; i < row.Length; i++)
                {
                    // OR of the truncated cells gives 0 only when no edge leaves the row, e.g. row
                    // [0,0,0] makes the node a leaf.
                    rowSum |= (int)row[i];
                }
                if (rowSum == 0)
                {
                    leafNodedIndices.Add(rowIndex);
                }
            }
            return leafNodedIndices;
        }

		/// <summary>
		/// Gets the node indices of all initial sub-Lordevel sync tasks.
		/// </summary>
		/// <returns>The initial nodes.</returns>
		/// <param name="matrix">Matrix.</param>
		public static List<int> GetInitialNodes(DependencyMatrix matrix)
        {
            List<int> initialNodedIndices = new List<int>();
            for (int columnIndex = 0; columnIndex < matrix.NumberOfNodes; ++columnIndex)
            {
                int columnSum = 0;
                double[] column = matrix.GetRowsForColumn(columnIndex);
                for (int i = 0; i < column.Length; i++)
                {
                    // A node whose column has no 1 has no prerequisite and is a starting node.
                    columnSum |= (int)column[i];
                }
                if (columnSum == 0)
                {
                    initialNodedIndices.Add(columnIndex);
                }
            }
            return initialNodedIndices;
        }

		/// <summary>
		/// Checks if the two given tasks have a common ancestor sub-Lordevel sync task in their hierarchies.
		/// </summary>
		/// <returns><c>true</c>, if they have a common ancestor task, <c>false</c> otherwise.</returns>
		/// <param name="LordevelSyncTask1">Lordevel sync task1.</param>
		/// <param name="LordevelSyncTask2">Lordevel sync task2.</param>
        public static bool HaveCommonAncestorTask(KSTask LordevelSyncTask1, KSTask LordevelSyncTask2)
        {
            // Climbs each chain of ParentTask to its root and compares the roots; a cycle among
            // parents would loop here forever.
            KSTask tempTask1 = LordevelSyncTask1;
            KSTask tempTask2 = LordevelSyncTask2;
            while (tempTask1.ParentTask != null)
            {
                tempTask1 = tempTask1.ParentTask;
            }
            while (tempTask2.ParentTask != null)
            {
                tempTask2 = tempTask2.ParentTask;
            }
            return tempTask1.Equals(tempTask2);
        }

		/// <summary>
		/// Determines if the given dependency matrix contains a cycle.
		/// </summary>
		/// <returns><c>true</c>, if dependency matrix is cyclic, <c>false</c> otherwise.</returns>
		/// <param name="matrix">Matrix.</param>
		public static bool IsCyclic(DependencyMatrix matrix)
        {
            bool isCyclic = false;
            long visitedNodes = 0;
            long traversedNodes = 0;

            for (int node = 0; node < matrix.NumberOfNodes; ++node)
            {
                // The path set starts empty for each start node, so the check below is always
                // false and every node is searched.
                traversedNodes = TaskUtils.ResetAllBits(traversedNodes);
                if (!IsBitSet(traversedNodes, node))
                {
                    isCyclic = (isCyclic || CheckForCyclesInPathOfNode(node, ref traversedNodes, ref visitedNodes, matrix));
                    if (isCyclic)
                    {
                        break;
                    }
                }
            }
            return isCyclic;
        }

		/// <summary>
		/// Checks for cycles in path of node.
		/// </summary>
		/// <returns><c>true</c>, node has cycles in its path, <c>false</c> otherwise.</returns>
		/// <param name="node">Node.</param>
		/// <param name="traversedNodes">Traversed node indices.</param>
		/// <param name="visitedNodes">Visited node indices.</param>
		/// <param name="matrix">Dependency matrix.</param>
		public static bool CheckForCyclesInPathOfNode(int node, ref long traversedNodes, ref long visitedNodes, DependencyMatrix matrix)
        {
            bool hasCyclicPath = false;
            // Meeting a node already on the current path means the search returned to it along
            // edges, which is a cycle.
            if (IsBitSet(traversedNodes, node))
            {
                hasCyclicPath = true;
            }
            else
            {
                // Mark node as already traversed
                traversedNodes = TaskUtils.SetBit(traversedNodes, node);
                // Mark node as already visited
                visitedNodes = TaskUtils.SetBit(visitedNodes, node); ;
                List<int> dependentNodeList = TaskUtils.GetDependentNodes(node, matrix);
                // Traverse the graph starting from each dependent node.
                foreach (int index in dependentNodeList)
                {
                    // This calls the by-value overload, so marks made deeper on one branch do not
                    // leak into siblings and only the current path counts.
                    hasCyclicPath = (hasCyclicPath || CheckForCyclesInPathOfNode(index, traversedNodes, visitedNodes, matrix));
                    if (hasCyclicPath)
                    {
                        break;
                    }
                }
            }
            return hasCyclicPath;
        }

		/// <summary>
		/// Same search as above, but the bit sets are copies, so each recursive call sees just the
		/// nodes on its own path.
		/// </summary>
		public static bool CheckForCyclesInPathOfNode(int node, long traversedNodes, long visitedNodes, DependencyMatrix matrix)
        {
            bool hasCyclicPath = false;
            if (IsBitSet(traversedNodes, node))
            {
                hasCyclicPath = true;
            }
            else
            {
                // Mark node as already traversed
                traversedNodes = TaskUtils.SetBit(traversedNodes, node);
                // Mark node as already visited
                visitedNodes = TaskUtils.SetBit(visitedNodes, node); ;
                List<int> dependentNodeList = TaskUtils.GetDependentNodes(node, matrix);
                // Traverse the graph starting from each dependent node.
                foreach (int index in dependentNodeList)
                {
                    hasCyclicPath = (hasCyclicPath || CheckForCyclesInPathOfNode(index, traversedNodes, visitedNodes, matrix));
                    if (hasCyclicPath)
                    {
                        break;
                    }
                }
            }
            return hasCyclicPath;
        }

        public static long SetBit(long value, int bitIndex){
            long mask = 0x1;
            // Example: SetBit(0, 3) gives 8.
            return (value | (mask<<bitIndex));
        }

        public static bool IsBitSet(long value, int bitIndex)
        {
            return (((value >> bitIndex)& 0x1) == 0x1);
        }

        public static long ResetBit(long value, int bitIndex)
        {
            // Example: ResetBit(13, 2) gives 9.
            return (value & ~(1L << bitIndex));
        }

        public static long ResetAllBits(long value)
        {
            return 0;
        }
    }
}
