using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


/// <summary>
/// From this great article: https://learn.unity.com/tutorial/creating-a-priority-queue#5cf1359fedbc2a0022b13a82
/// </summary>
/// <typeparam name="T"></typeparam>
public class HeapPriorityQueue<T> : IEnumerable<T>
{
	/// <summary>
	/// The heap is 1-based and nodes[0] is never used, so the parent of slot i is i &gt;&gt; 1 and
	/// its children are 2i and 2i + 1.
	/// </summary>
	int numNodes;
	readonly Node[] nodes;
	/// <summary>
	/// This counter only breaks ties, so equal priorities come out in FIFO order. Clear never
	/// resets it.
	/// </summary>
	long numNodesEverEnqueued;
	/// <summary>
	/// Maps each value to its node so Contains, UpdatePriority and Remove skip a heap scan. Each
	/// value can appear only once, by its Equals and GetHashCode.
	/// </summary>
	Dictionary<T, Node> valuesToNodes = new Dictionary<T, Node>();


	public HeapPriorityQueue(int capacity)
	{
		numNodes = 0;
		// There is one extra slot because index 0 stays empty, so capacity 4 gives an array of 5.
		nodes = new Node[capacity + 1];
		numNodesEverEnqueued = 0;
	}

	public int Count { get { return numNodes; } }
	public int Capacity { get { return nodes.Length - 1; } }
	/// <summary> From this great article: https://learn.unity.com/tutorial/creating-a-priority-queue#5cf137d2edbc2a0022b13a89 </summary>
	public void Clear()
	{
		for (int i = 1; i < nodes.Length; i++)
		{
			nodes[i] = null;
		}
		numNodes = 0;
		valuesToNodes.Clear();
	}

	public bool Contains(T value)
	{
		return valuesToNodes.ContainsKey(value);
	}

	/// <summary>
	/// Throws on a duplicate value. The new node starts as the last leaf and bubbles up.
	/// </summary>
	public void Enqueue(T value, float priority)
	{
		if (Contains(value))
		{
			throw new Exception("Value is already present in the queue: " + value);
		}

		numNodes++;

		Node newNode = new Node();
		newNode.value = value;
		newNode.priority = priority;
		newNode.indexInHeap = numNodes;
		newNode.enqueueOrder = numNodesEverEnqueued;
		numNodesEverEnqueued++;

		nodes[numNodes] = newNode;
		valuesToNodes[value] = newNode;

		CascadeUp(newNode);
	}

	/// <summary> From this great article: https://learn.unity.com/tutorial/creating-a-priority-queue#5cf13a8afb17711f77f5075f </summary>
	void Swap(Node node1, Node node2)
	{
		// Array slots and indexInHeap must change together, because every node's indexInHeap must
		// equal its slot.
		nodes[node1.indexInHeap] = node2;
		nodes[node2.indexInHeap] = node1;

		int node1IndexInHeap = node1.indexInHeap;
		node1.indexInHeap = node2.indexInHeap;
		node2.indexInHeap = node1IndexInHeap;
	}

	/// <summary> From this great article: https://learn.unity.com/tutorial/creating-a-priority-queue#5cf13affedbc2a0022b13a8c </summary>
	void CascadeUp(Node node)
	{
		// Index of parent
		int parent = node.indexInHeap >> 1;
		// When the node reaches the root (index 1), parent becomes 0 and the loop ends.
		while (parent >= 1)
		{
			Node parentNode = nodes[parent];
			// Stop once the parent outranks the node. Ties go to the node enqueued earlier.
			if (HasHigherPriorityThan(parentNode, node))
				break;

			Swap(node, parentNode);

			// Index of parent
			parent = node.indexInHeap >> 1;
		}
	}

	/// <summary> From this great article: https://learn.unity.com/tutorial/creating-a-priority-queue#5cf13b652c2e7c0020d60c03 </summary>
	void CascadeDown(Node node)
	{
		Node newParent;
		// The node is not written at each step. Winning children move up into the hole, and the
		// node is stored once at its final index.
		int finalQueueIndex = node.indexInHeap;

		while (true)
		{
			newParent = node;
			int childLeftIndex = finalQueueIndex << 1;

			// If the left child index is past the last element in the array, the child isn’t there,
			// so we can break out of the loop
			if (childLeftIndex > numNodes)
			{
				node.indexInHeap = finalQueueIndex;
				nodes[finalQueueIndex] = node;
				break;
			}

			// nodes[left] might have higher position than nodes[newParent]
			Node childLeft = nodes[childLeftIndex];
			if (HasHigherPriorityThan(childLeft, newParent))
				newParent = childLeft;

			// Check the right child too
			int childRightIndex = childLeftIndex + 1;
			// check the right child only if child index is still in the array bounds
			if (childRightIndex <= numNodes)
			{
				Node childRight = nodes[childRightIndex];
				if (HasHigherPriorityThan(childRight, newParent))
					newParent = childRight;
			}

			if (newParent != node)
			{
				// Promote the winning child into the hole. The hole moves down to that child's old
				// slot.
				nodes[finalQueueIndex] = newParent;

				int temp = newParent.indexInHeap;
				newParent.indexInHeap = finalQueueIndex;
				finalQueueIndex = temp;
			}
			else
			{
				node.indexInHeap = finalQueueIndex;
				nodes[finalQueueIndex] = node;
				break;
			}
		}
	}

	/// <summary>
	/// A lower priority value means a higher priority; on equal values the earlier enqueued node wins
	/// </summary>
	bool HasHigherPriorityThan(Node higher, Node lower)
	{
		return higher.priority == lower.priority ? higher.enqueueOrder < lower.enqueueOrder : higher.priority < lower.priority;
	}

	/// <summary> From this great article: https://learn.unity.com/tutorial/creating-a-priority-queue#5cf13bd5edbc2a0020d60c07 </summary>
	public T Dequeue()
	{
		// The queue must not be empty. Otherwise nodes[1] is null and this throws a
		// NullReferenceException.
		T value = nodes[1].value;
		RemoveNode(nodes[1]);
		return value;
	}

	/// <summary>
	/// Same as peek in Priority Queue
	/// Returns the head of the queue, without removing it (use Dequeue() for that).
	/// </summary>
	public T First
	{
		// Same precondition as Dequeue: the queue must not be empty.
		get { return nodes[1].value; }
	}

	/// <summary> From this great article: https://learn.unity.com/tutorial/creating-a-priority-queue#5cf13c3e2c2e7c0020d60c10 </summary>
	public void UpdatePriority(T value, float priority)
	{
		if (!Contains(value))
		{
			throw new Exception("Value is not present in the queue: " + value);
		}

		Node node = valuesToNodes[value];
		node.priority = priority;
		OnNodeUpdated(node);
	}

	/// <summary> From this great article: https://learn.unity.com/tutorial/creating-a-priority-queue#5cf13c9eedbc2a0022b13a90 </summary>
	void OnNodeUpdated(Node node)
	{
		int parentIndex = node.indexInHeap >> 1;
		Node parentNode = nodes[parentIndex];

		// At the root parentIndex is 0 and parentNode is null. The parentIndex > 0 test
		// short-circuits before the null node is compared.
		if (parentIndex > 0 && HasHigherPriorityThan(node, parentNode))
		{
			CascadeUp(node);
		}
		else
		{
			// node can have lower priority than child node
			CascadeDown(node);
		}
	}

	public void Remove(T value)
	{
		// Throws KeyNotFoundException if the value is absent.
		RemoveNode(valuesToNodes[value]);
	}

	/// <summary> From this great article: https://learn.unity.com/tutorial/creating-a-priority-queue#5cf13d3dedbc2a0022b13a98 </summary>
	void RemoveNode(Node node)
	{
		// Fill the removed slot with the last node and shrink the heap. Then sift that node up or
		// down, since it may belong either way.
		valuesToNodes.Remove(node.value);

		if (numNodes <= 1)
		{
			nodes[1] = null;
			numNodes = 0;
			return;
		}

		bool wasSwapped = false;
		Node formerLastNode = nodes[numNodes];
		if (node.indexInHeap != numNodes)
		{
			Swap(node, formerLastNode);
			wasSwapped = true;
		}

		numNodes--;
		// After Swap the removed node sits at the old last index, and that slot is now outside the
		// heap.
		nodes[node.indexInHeap] = null;

		if (wasSwapped)
		{
			OnNodeUpdated(formerLastNode);
		}
	}


	public IEnumerator<T> GetEnumerator()
	{
		// Yields values in array order, not priority order.
		for (var i = 1; i <= numNodes; i++)
			yield return nodes[i].value;
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	/// <summary> From this great article: https://learn.unity.com/tutorial/creating-a-priority-queue#5cf13d90edbc2a0020d60c14 </summary>
	public bool IsCorrupted()
	{
		// Scans the whole array rather than stopping at numNodes. Slots past the end are expected
		// to be null, which Clear and RemoveNode keep true.
		for (int i = 1; i < nodes.Length; i++)
		{
			if (nodes[i] != null)
			{
				int childLeftIndex = i << 1;
				if (childLeftIndex < nodes.Length && nodes[childLeftIndex] != null && HasHigherPriorityThan(nodes[childLeftIndex], nodes[i]))
					return true;

				int childRightIndex = childLeftIndex + 1;
				if (childRightIndex < nodes.Length && nodes[childRightIndex] != null && HasHigherPriorityThan(nodes[childRightIndex], nodes[i]))
					return true;
			}
		}

		return false;
	}


	class Node
	{
		public float priority;
		public int indexInHeap;
		public long enqueueOrder;
		public T value;
	}
}


public static class RandomnessUtils
{
	/// <summary> Requires reference to list! </summary>
	public static T GetAndRemoveRandomElementFromList<T>(ref List<T> list)
	{
		// Range(int, int) excludes its max, so the index is 0 to Count - 1. An empty list throws
		// at list[0].
		int randIndex = UnityEngine.Random.Range(0, list.Count);
		T elem = list[randIndex];
		list.RemoveAt(randIndex);
		return elem;
	}


	/// <summary> Mixed Knuth Shuffle and Resevoir Sampling </summary>
	public static T[] CreateRandomShallowSubsetOfSet<T>(T[] sourceSet, int subsetSize)
	{
		if (subsetSize > sourceSet.Length)
			throw new Exception("subsetSize=" + subsetSize + " but sourceSet only has " + sourceSet.Length + " elements!");
		// A full-size subset returns a shallow copy, so changing the result leaves sourceSet
		// untouched.
		if (subsetSize == sourceSet.Length)
			return sourceSet.Clone() as T[];

		// Works on a copy so sourceSet is unchanged. Each pick is removed, so no element is chosen
		// twice. For example, 5 elements with subsetSize 2 gives 2 distinct elements.
		List<T> listSourceSet = new List<T>(sourceSet);
		T[] res = new T[subsetSize];
		for (int c = 0; c < subsetSize; c++)
		{
			//Choose a random element in remaining set
			int randSourceSetIndex = UnityEngine.Random.Range(0, listSourceSet.Count);
			//Add it to the returned set
			res[c] = listSourceSet[randSourceSetIndex];
			//Remove it from the remaining set
			listSourceSet.RemoveAt(randSourceSetIndex);
		}
		return res;
	}
}
