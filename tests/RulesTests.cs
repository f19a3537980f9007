/*
 * Checks the rules the minigames rest on: priority queue order, random subsets, disjoint-set
 * joins, config parsing, player colour strings, weighted random draws and the check of scripts'
 * public fields. Each test first calls Scene.Load, which wipes PlayerPrefs and resets the scripts'
 * static fields, so no test sees another's leftovers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Rules that the jobs rest on, through the scripts' own code.</summary>
public class RulesTests
{
	[Fact]
	public void HeapPriorityQueueDequeuesLowestFirstAndFollowsUpdatesAndRemovals()
	{
		Scene.Load("StartScreen");
		var queue = new HeapPriorityQueue<string>(8);
		queue.Enqueue("c", 3);
		queue.Enqueue("a", 1);
		queue.Enqueue("b", 2);
		queue.Enqueue("tie", 2);
		queue.Enqueue("d", 4);

		// Priority 0 puts "d" first. Once "a" is removed, "b" and "tie" both have priority 2, and
		// the expected order b, tie means equal priorities must leave in the order they were
		// enqueued.
		queue.UpdatePriority("d", 0);
		queue.Remove("a");
		Assert.False(queue.IsCorrupted());
		Assert.Equal(new[] { "d", "b", "tie", "c" }, new[] { queue.Dequeue(), queue.Dequeue(), queue.Dequeue(), queue.Dequeue() });
		Assert.Equal(0, queue.Count);
		// "a" is no longer queued, so the update must throw. Assert.Throws passes only for exactly
		// System.Exception, not for a subclass of it.
		Assert.Throws<Exception>(() => queue.UpdatePriority("a", 1));
	}

	[Fact]
	public void RandomSubsetHasDistinctElementsOfTheSetAndRefusesAnOversizedOne()
	{
		Scene.Load("StartScreen");
		int[] set = Enumerable.Range(0, 10).ToArray();
		int[] subset = RandomnessUtils.CreateRandomShallowSubsetOfSet(set, 4);

		// Four distinct values from a draw of four show that no element was picked twice.
		Assert.Equal(4, subset.Distinct().Count());
		Assert.All(subset, e => Assert.Contains(e, set));
		// The source array must come back in its original order, so the subset cannot be made by
		// shuffling the set in place.
		Assert.Equal(Enumerable.Range(0, 10), set);
		Assert.Throws<Exception>(() => RandomnessUtils.CreateRandomShallowSubsetOfSet(set, 11));
	}

	[Fact]
	public void DisjointSetJoinsKeepOneRootPerSet()
	{
		Scene.Load("StartScreen");
		var nodes = Enumerable.Range(0, 5).Select(_ => new DisjointSet.Node()).ToArray();
		nodes[0].JoinSetsWith(nodes[1]);
		nodes[2].JoinSetsWith(nodes[3]);
		// Joining 1 with 3 links the pairs {0,1} and {2,3} into one set, while node 4 stays alone
		// with its own root.
		nodes[1].JoinSetsWith(nodes[3]);

		Assert.Equal(nodes[0].GetRootOfSetRecursively(), nodes[2].GetRootOfSetRecursively());
		Assert.NotEqual(nodes[0].GetRootOfSetRecursively(), nodes[4].GetRootOfSetRecursively());
	}

	[Fact]
	public void ConfigValuesAreParsedWithTheDefaultForAMissingOrEmptyValue()
	{
		Scene.Load("StartScreen");
		ConfigLoader.configText = "SPEED = \"12\"\nEMPTY = \"\"\n";
		// With hasLoaded already true, no download is tried and the lookups read configText
		// directly.
		ConfigLoader.hasLoaded = true;
		var answers = new List<string>();
		var anyScript = Scene.Script<GUIStartScreen>();

		ConfigLoader.GetValueForKeyAsync("SPEED", "1", answers.Add, anyScript);
		// EMPTY holds "", so its default "2" is the expected answer, just as for the missing key.
		ConfigLoader.GetValueForKeyAsync("EMPTY", "2", answers.Add, anyScript);
		ConfigLoader.GetValueForKeyAsync("MISSING", "3", answers.Add, anyScript);

		// The answers are checked with no frame run in between, so each callback has to fire
		// during its own call.
		Assert.Equal(new[] { "12", "2", "3" }, answers);
	}

	[Fact]
	public void PlayerNumberIsOneBasedInThePlayersColour()
	{
		Scene.Load("StartScreen");
		PlayersColors.Load();
		// Index 2 is player 3, and the colour is written as #RRGGBBAA hex.
		PlayersColors.SetColorOfPlayer(2, new Color(1, 0, 0));

		Assert.Equal("<color=#FF0000FF>3</color>", PlayersColors.GetPlayerNumberPlus1AsColoredString(2));
	}

	[Fact]
	public void RandomIntFollowsTheNormalizedWeights()
	{
		Scene.Load("StartScreen");
		UnityEngine.Random.InitState(7);
		float[] weights = { 0, 3, 1 };
		// {0, 3, 1} normalizes to {0, 0.75, 0.25}. Over 4000 draws index 1 should come up about
		// 3000 times (±200 allowed), and the zero-weight index never.
		MathUtils.NormalizeProbabilities(weights);
		int[] counts = new int[3];
		for (int i = 0; i < 4000; i++) counts[MathUtils.GetRandomIntFromDistribution(weights)]++;

		Assert.Equal(1f, weights.Sum(), 3);
		Assert.Equal(0, counts[0]);
		Assert.InRange(counts[1], 2800, 3200);
	}

	[Fact]
	public void ScriptsLogThePublicFieldsTheirAttributesDoNotAllowAndOnlyThose()
	{
		Scene.Load("GameBombs");
		// The GameBombs scene leaves "borders" empty, so an error is logged for it. A
		// runnerYPosAtStart of -1 in GameTunnel passes with no error line.
		Assert.Contains("Error: Field 'borders' of GameBombs on 'Main Camera' is empty", EngineLoop.LogLines);

		Scene.Load("GameTunnel");
		Assert.Equal(-1, Scene.Script<GameTunnel>().runnerYPosAtStart);
		Assert.DoesNotContain(EngineLoop.LogLines, l => l.StartsWith("Error: Field"));
	}
}
