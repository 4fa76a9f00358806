/*
 * Tests for the animation side: the background curve cache of a clip, cancelling curve generation
 * on a track, jogging registered motors on a test board, cloning markers, and building the
 * simulated IK chain from joints and parts. Track builds the keyframe data most tests share, and
 * Wait polls background work with a time limit. The IK tests work on the shared scene, so each one
 * unloads it before and after.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CalveVan;
using JalveVio.Bottango;
using JalveVio.Bottango.Articulation;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using UnityEngine;
using Xunit;

public class AnimationTests
{
	/// <summary>
	/// Keyframes sit at 0, 100, 200 ms and so on, with values alternating 1000 and 2000. With 3
	/// keyframes that is (0,1000), (100,2000), (200,1000).
	/// </summary>
	private static DimensionalAnimationTrack Track(EffectorPart part, int keyframes)
	{
		DimensionalAnimationTrack track = new DimensionalAnimationTrack(part);
		for (int i = 0; i < keyframes; i++)
			track.keyframes.Add(new Keyframe(i * 100, i % 2 == 0 ? 1000 : 2000));
		return track;
	}

	/// <summary>
	/// SpinUntil gives false once 10000 ms pass, so stalled background work fails the assertion and
	/// does not hang the run.
	/// </summary>
	private static bool Wait(System.Func<bool> condition)
	{
		return SpinWait.SpinUntil(condition, 10000);
	}

	[Fact]
	public void CacheComputesTheClipsCurvesInTheBackgroundAndHandsOutCopies()
	{
		BotAnimationClip clip = new BotAnimationClip();
		clip.tracks.Add(Track(new Motor("A", new PinServoHardwareConfiguration(3, 1000, 2000, 3000, () => 1500)), 5));
		MediaAnimationTrack media = new MediaAnimationTrack(new BotMediaEffector());
		media.keyframes.Add(new Keyframe(0, 400));
		clip.tracks.Add(media);
		clip.tracks.Add(new DimensionalAnimationTrack(null));
		BotAnimationClipCurveCache cache = new BotAnimationClipCurveCache(clip);

		cache.MarkDirty();
		Assert.True(Wait(() => cache.Complete));
		Assert.Equal(1f, cache.preCacheProgress);
		List<IMovementCurve> curves = cache.GetCachedCurves();
		// The five-keyframe track gives one curve per adjacent pair, four in all, and the media
		// track adds one. The track with a null part adds nothing.
		Assert.Equal(5, curves.Count);
		Assert.Equal(new long[] { 0, 100, 200, 300, 0 }, curves.Select(c => c.startTimeMS));
		Assert.Equal("media", curves.Last().effectorIdentifier);

		// The cached list must not change when a caller edits a curve it was handed, so every call
		// returns fresh copies.
		curves[0].startTimeMS = 9999;
		List<IMovementCurve> again = cache.GetCachedCurves();
		Assert.Equal(0, again[0].startTimeMS);
		Assert.NotSame(curves[4], again[4]);
	}

	[Fact]
	public void AnEditDuringCachingLeavesOnlyTheNewerResultAndStopEndsCaching()
	{
		BotAnimationClip clip = new BotAnimationClip();
		// With 300000 keyframes the first caching pass is still running when the edit lands.
		DimensionalAnimationTrack track = Track(new Motor("A", new PinServoHardwareConfiguration(3, 1000, 2000, 3000, () => 1500)), 300000);
		clip.tracks.Add(track);
		BotAnimationClipCurveCache cache = new BotAnimationClipCurveCache(clip);

		cache.MarkDirty();
		Assert.True(Wait(() => cache.preCacheProgress > 0));
		track.keyframes.RemoveRange(10, track.keyframes.Count - 10);
		cache.MarkDirty();
		Assert.True(Wait(() => cache.Complete));
		// The pause lets the outdated first pass finish if it were going to, so the count checks
		// that only the newer result survives. Ten keyframes give nine curves.
		Thread.Sleep(200);
		Assert.Equal(9, cache.GetCachedCurves().Count);

		// After Stop, MarkDirty starts no new pass: Complete stays false and no curves are cached,
		// null rather than empty.
		cache.Stop();
		cache.MarkDirty();
		Thread.Sleep(200);
		Assert.False(cache.Complete);
		Assert.Null(cache.GetCachedCurves());
	}

	[Fact]
	public void ClipWithoutKeyframesCompletesWithNoProgress()
	{
		BotAnimationClip clip = new BotAnimationClip();
		clip.tracks.Add(Track(new Motor("A", new PinServoHardwareConfiguration(3, 1000, 2000, 3000, () => 1500)), 0));
		BotAnimationClipCurveCache cache = new BotAnimationClipCurveCache(clip);
		cache.MarkDirty();
		Assert.True(Wait(() => cache.Complete));
		Assert.Equal(0f, cache.preCacheProgress);
		Assert.Empty(cache.GetCachedCurves());
	}

	[Fact]
	public void CancellationStopsATrackBetweenKeyframes()
	{
		DimensionalAnimationTrack track = Track(new Motor("A", new PinServoHardwareConfiguration(3, 1000, 2000, 3000, () => 1500)), 10);
		CancellationTokenSource cancel = new CancellationTokenSource();
		int processed = 0;
		// The callback runs once per keyframe and cancels on the fourth. Four keyframes give three
		// curves, so the cancel takes effect before a fifth keyframe is read.
		List<IMovementCurve> curves = track.GetAllCurves(cancel.Token, () => { if (++processed == 4) cancel.Cancel(); }).ToList();
		Assert.Equal(4, processed);
		Assert.Equal(3, curves.Count);
	}

	[Fact]
	public void JogSendsEachRegisteredMotorItsValueAtThePlaytime()
	{
		using TestBoard board = TestBoard.OnPty();
		using TestStudio studio = new TestStudio();
		// Loading a new project comes before GetDefaultController, as in every driver test in
		// these files.
		EventsManager.Instance.SendEvent(new UIEvent_NewProjectLoaded());
		SerialController driver = studio.UseExactPort(studio.comms.GetDefaultController(), board.port);
		Motor motor = new Motor("A", new PinServoHardwareConfiguration(3, 1000, 2000, 3000, () => 1500));
		motor.RegisterWithSerialController(driver);
		Assert.True(studio.WaitForStatus(driver, SerialControllerStatus.Connected));

		AnimationPlayer player = AnimationManager.Instance.animationPlayer;
		player.clip = new BotAnimationClip();
		player.clip.tracks.Add(Track(motor, 3));
		// Keyframes are at 0 (1000), 100 (2000) and 200 (1000), so at 200 ms the motor's value is
		// 1000.
		player.playtimeMS = 200;
		player.JogToCurrentPlaytime(false);

		Assert.True(studio.RunUntil(() => board.Received("sCRV").Count == 1));
		string[] curve = board.Received("sCRV")[0].Split(',');
		// The checked fields are pin 3 from the servo configuration and the value 1000, twice.
		Assert.Equal(new[] { "3", "1000", "1000" }, new[] { curve[1], curve[4], curve[7] });
	}

	[Fact]
	public void MarkerCloneKeepsFrameAndTrackButNotTitle()
	{
		DimensionalAnimationTrack track = new DimensionalAnimationTrack(null);
		AnimationMarker marker = new AnimationMarker(12, track) { title = "Blink" };
		AnimationMarker clone = marker.Clone();
		Assert.Equal(12, clone.frame);
		Assert.Same(track, clone.parentTrack);
		Assert.Null(clone.title);
	}

	[Fact]
	public void IKEquivalentBuildsAHiddenSimulatedChain()
	{
		EngineHost.UnloadScene();
		new GameObject("Managers").AddComponent<PartDepot>();
		Part body = new Part("Body");
		ArticulationJoint shoulder = new ArticulationJoint("Shoulder");
		Part bracket = new Part("Bracket");
		ArticulationJoint elbow = new ArticulationJoint("Elbow");
		Part hand = new Part("Hand");
		shoulder.SetParent(body);
		bracket.SetParent(shoulder);
		elbow.SetParent(bracket);
		hand.SetParent(elbow);
		// Under the parenting set above, body (0,1,0) plus shoulder (0,1,0) plus bracket (1,0,0)
		// puts the elbow at (1,2,0). Its 90° turn about z maps the hand's (1,0,0) offset to
		// (0,1,0), giving (1,3,0), so the end-node check also tests that rotations are carried
		// over.
		body.partView.transform.position = new Vector3(0, 1, 0);
		shoulder.partView.transform.localPosition = new Vector3(0, 1, 0);
		bracket.partView.transform.localPosition = new Vector3(1, 0, 0);
		elbow.partView.transform.localRotation = Quaternion.AngleAxis(90, new Vector3(0, 0, 1));
		hand.partView.transform.localPosition = new Vector3(1, 0, 0);
		IKChain chain = new IKChain("Arm IK") { rootJoint = shoulder, TipPoint = hand, matchTargetRotation = true };
		GameObject sim = new GameObject("Sim");

		IKEquivilent ik = new IKEquivilent(chain, sim.transform);

		Assert.Equal("Body parent holder", ik.topLevelParent.gameObject.name);
		Assert.Same(sim.transform, ik.topLevelParent.parent);
		Assert.Equal("Shoulder sim", ik.rootObject.name);
		Assert.Same(ik.topLevelParent, ik.rootObject.transform.parent);
		HybridInverseKinematicsNode solver = ik.rootObject.GetComponent<HybridInverseKinematicsNode>();
		Assert.Equal(new[] { "Shoulder sim", "Elbow sim", "Hand sim" }, solver.nodes.Select(n => n.jointTransform.gameObject.name));
		// The bracket is a part between two joints. It gets a sim object of its own, tagged to be
		// left out of IK, and appears in no solver node.
		Transform bracketSim = solver.nodes[1].jointTransform.parent;
		Assert.Equal("Bracket sim", bracketSim.gameObject.name);
		Assert.Equal("ExcludeFromIK", bracketSim.gameObject.tag);
		Assert.Equal("Hand sim", solver.endNode.gameObject.name);
		Assert.True(Vector3.Distance(hand.partView.transform.position, solver.endNode.position) < 1e-4f);
		// Only joints get equivalents, in chain order from root to tip.
		Assert.Equal(new[] { shoulder, elbow }, ik.jointEquivilents.Keys);
		Assert.Same(solver.nodes[1], ik.GetJointEquivilentForJoint(elbow).ikNode);
		Assert.True(solver.constrainEndOrientation);
		Assert.False(solver.solveOnUpdate);

		ik.SetSyncronizeWithParts(true);
		Assert.True(ik.jointEquivilents.Values.All(j => j.sync));
		ik.Destroy();
		// Destroyed engine objects compare equal to null, so this is how the teardown of the root
		// object is checked.
		Assert.True(ik.rootObject == null);
		EngineHost.UnloadScene();
	}

	[Fact]
	public void IKEquivalentOfARootWithoutAncestorsHangsFromTheGivenParentUntilDestroyed()
	{
		EngineHost.UnloadScene();
		new GameObject("Managers").AddComponent<PartDepot>();
		ArticulationJoint root = new ArticulationJoint("Root");
		Part tip = new Part("Tip");
		tip.SetParent(root);
		GameObject sim = new GameObject("Sim");

		IKEquivilent ik = new IKEquivilent(new IKChain("IK") { rootJoint = root, TipPoint = tip }, sim.transform);
		// A root joint with no parent part gets no parent holder, and its sim object hangs
		// directly under the given transform.
		Assert.Null(ik.topLevelParent);
		Assert.Same(sim.transform, ik.rootObject.transform.parent);
		ik.Destroy();
		Assert.True(ik.rootObject == null);
		EngineHost.UnloadScene();
	}
}
