/*
 * Implements one element of a disjoint-set forest with path compression and union by rank; each
 * new Node is the root of its own one-element set.
 */
using UnityEngine;

namespace DisjointSet
{
	public class Node
	{
		private Node parent;
		private int rank;

		public Node()
		{
			parent = this;
			rank = 0;
		}

		public Node GetRootOfSetRecursively()
		{
			if(parent == this)
			{
				return this;
			}
			else
			{
				// Path compression repoints every node on the path directly at the root, which
				// shortens later lookups.
				parent = parent.GetRootOfSetRecursively();
				return parent;
			}
		}

		public void JoinSetsWith(Node otherNode)
		{
			Node rootThis = GetRootOfSetRecursively();
			Node rootOther = otherNode.GetRootOfSetRecursively();

			if(rootThis == rootOther)
				return;

			// The shallower tree goes under the deeper one. Rank grows only when equal ranks
			// merge; for example, two rank-0 roots give a rank-1 root.
			if(rootThis.rank < rootOther.rank)
			{
				rootThis.parent = rootOther;
			}
			else
			{
				rootOther.parent = rootThis;

				if(rootOther.rank == rootThis.rank)
				{
					++rootThis.rank;
				}
			}
		}
	}
}
