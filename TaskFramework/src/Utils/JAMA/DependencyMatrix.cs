/*
 * Square matrix of dependencies among numbered nodes: a 1 in row source and column destination
 * records an edge from source to destination, and 0 records none. TaskUtils reads a row to find a
 * node's dependents and a column to find its prerequisites. Its cell test compares with exactly
 * 1.0, which is the value AddDependency writes.
 */
using System.Collections.Generic;

namespace TaskFramework.Utils.JAMA
{
    public sealed class DependencyMatrix : GeneralMatrix
    {
        private static int DEFAULT_NUMBER_OF_NODES = 50;
        private static int ADD_DEPENDENCY = 1;
        private static int REMOVE_DEPENDENCY = 0;

        public int NumberOfNodes { get; private set;}

        public DependencyMatrix(int numberOfNodes) :
            base(numberOfNodes, numberOfNodes, 0)
        {
            this.NumberOfNodes = numberOfNodes;
        }

        public DependencyMatrix() : this(DEFAULT_NUMBER_OF_NODES)
        {
        }

        /// <summary>
        /// Builds a new matrix whose cell [i][j] is this matrix's cell [r[i]][r[j]], so r picks and
        /// orders the nodes kept: r = {2, 0} sets new [0][1] from old [2][0].
        /// </summary>
        private DependencyMatrix GetMatrix(int[] r)
        {
            DependencyMatrix X = new DependencyMatrix(r.Length);
            double[][] B = X.Array;
            for (int i = 0; i < r.Length; i++)
            {
                for (int j = 0; j < r.Length; j++)
                {
                    B[i][j] = Array[r[i]][r[j]];
                }
            }
            return X;
        }

        /// <summary>
        /// Keeps nodes 0 to n-1 and drops edges touching any higher index: on a 5-node matrix, n =
        /// 3 copies the top-left 3-by-3 block. Returns null when n is below 1 or above
        /// NumberOfNodes, and returns this same instance, not a copy, when n equals it.
        /// </summary>
        public DependencyMatrix GetSubMatrix(int numberOfDesiredNodes)
        {
            //Return null if :
            //1. numberOfDesiredNodes is less than 1
            //2. or it's greater than the number of nodes in the original matrix
            if (numberOfDesiredNodes < 1 || numberOfDesiredNodes > NumberOfNodes)
            {
                return null;
            }

            if (numberOfDesiredNodes == NumberOfNodes)
            {
                return this;
            }

            int[] nodes = new int[numberOfDesiredNodes];
            //Assume that the nodes that are desired start from 0 and will keep increasing by 1
            for (int i = 0; i < numberOfDesiredNodes; i++)
            {
                nodes[i] = i;
            }
            return GetMatrix(nodes);
        }

        public void AddDependency(int source, int destination)
        {
            SetElement(source, destination, ADD_DEPENDENCY);
        }

        public void RemoveDependency(int source, int destination)
        {
            SetElement(source, destination, REMOVE_DEPENDENCY);
        }

        public void ClearAllDependencies()
        {
            for (int rowIndex = 0; rowIndex < NumberOfNodes; rowIndex++)
            {
                List<int> dependentNodeIndices = TaskUtils.GetDependentNodes(rowIndex, this);
                foreach (int dependentNodeIndex in dependentNodeIndices)
                {
                    RemoveDependency(rowIndex, dependentNodeIndex);
                }
            }
        }

        /// <summary>
        /// Clears the node's row first, removing edges to its dependents, then its column, removing
        /// edges from its prerequisites; a self-edge shows up in both lists and is zeroed twice.
        /// </summary>
        public void RemoveAllDependenciesForTask(int index)
        {
            List<int> dependentNodeIndices = TaskUtils.GetDependentNodes(index, this);
            foreach (int dependenctNodeIndex in dependentNodeIndices)
            {
                RemoveDependency(index, dependenctNodeIndex);
            }
            List<int> preReqNodeIndices = TaskUtils.GetPreRequisiteNodes(index, this);
            foreach (int preReqNodeIndex in preReqNodeIndices)
            {
                RemoveDependency(preReqNodeIndex, index);
            }
        }
    }
}
