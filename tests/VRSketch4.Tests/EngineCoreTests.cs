using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

[Collection("Engine")]
public class EngineCoreTests
{
    public EngineCoreTests() { EngineLoop.Reset(); }

    static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 1e-4f, "expected " + expected + " got " + actual);

    class Recorder : MonoBehaviour
    {
        public List<string> log = new List<string>();
        public GameObject target;
        public Transform outside;
        public List<GameObject> items = new List<GameObject>();
        Dictionary<int, int> cache = new Dictionary<int, int>();
        public int resumed_frame = -1;

        void Awake() { log.Add("Awake"); cache[1] = 1; }
        void OnEnable() { log.Add("OnEnable"); }
        void Start() { log.Add("Start"); }
        void Update() { log.Add("Update"); }
        void OnDisable() { log.Add("OnDisable"); }
        void OnDestroy() { log.Add("OnDestroy"); }
        public int CacheCount => cache.Count;

        public IEnumerator Wait(float seconds)
        {
            yield return Nested();
            yield return new WaitForSeconds(seconds);
            resumed_frame = Time.frameCount;
        }
        IEnumerator Nested() { yield return null; }
    }

    [Fact]
    public void WorldTransformComposesThroughParentAndSetParentKeepsWorldPose()
    {
        var parent = new GameObject("p").transform;
        parent.position = new Vector3(1, 2, 3);
        parent.rotation = Quaternion.Euler(0, 90, 0);
        parent.localScale = new Vector3(2, 2, 2);
        var child = new GameObject("c").transform;
        child.SetParent(parent, false);
        child.localPosition = new Vector3(1, 0, 0);
        child.localRotation = Quaternion.Euler(0, 90, 0);

        Near(new Vector3(1, 2, 1), child.position);             // (1,0,0) scaled by 2, turned to -z
        Near(new Vector3(-1, 0, 0), child.right);                // two quarter turns about y
        Near(new Vector3(2, 2, 2), child.lossyScale);
        Near(new Vector3(1, 0, 0), parent.InverseTransformPoint(child.position));
        Near(child.position, parent.localToWorldMatrix.MultiplyPoint3x4(child.localPosition));

        var other = new GameObject("o").transform;
        other.position = new Vector3(5, 0, 0);
        child.SetParent(other, true);
        Near(new Vector3(1, 2, 1), child.position);
        Near(new Vector3(-4, 2, 1), child.localPosition);
        Near(new Vector3(2, 2, 2), child.localScale);
        child.SetParent(parent, false);
        Near(new Vector3(-4, 2, 1), child.localPosition);
        Assert.Same(child, parent.Find("c"));
        Assert.Same(child.gameObject, GameObject.Find("p/c"));
    }

    [Fact]
    public void InstantiateClonesTreeRemapsInsideReferencesAndAwakesTheCopy()
    {
        var outside = new GameObject("outside").transform;
        var prefab = EngineLoop.MakePrefab(new GameObject("Item"));
        var rec = prefab.AddComponent<Recorder>();
        var knob = new GameObject("Knob");
        knob.transform.SetParent(prefab.transform, false);
        knob.transform.localPosition = new Vector3(0, 1, 0);
        rec.target = knob;
        rec.outside = outside;
        rec.items.Add(knob);
        Assert.Empty(rec.log);                                   // a prefab never runs
        Assert.Null(Object.FindObjectOfType<Recorder>(true));

        var parent = new GameObject("parent").transform;
        parent.position = new Vector3(10, 0, 0);
        var copy = Object.Instantiate(rec, parent);

        Assert.Equal("Item(Clone)", copy.name);
        Assert.Same(parent, copy.transform.parent);
        Assert.True(copy.gameObject.activeInHierarchy);
        Assert.Equal(new[] { "Awake", "OnEnable" }, copy.log.ToArray());
        Assert.NotSame(rec.log, copy.log);
        Assert.Empty(rec.log);
        Assert.Same(copy.transform.Find("Knob").gameObject, copy.target);
        Assert.Same(copy.target, copy.items[0]);
        Assert.NotSame(rec.items, copy.items);
        Assert.Same(outside, copy.outside);
        Assert.Equal(0, rec.CacheCount);                         // not shared with the copy, which filled its own
        Assert.Equal(1, copy.CacheCount);
        Near(new Vector3(10, 1, 0), copy.target.transform.position);
        Assert.Same(copy, Object.FindObjectOfType<Recorder>());
    }

    [Fact]
    public void DestroyWaitsForTheEndOfTheFrameThenComparesEqualToNull()
    {
        var go = new GameObject("doomed");
        var rec = go.AddComponent<Recorder>();
        EngineLoop.RunFrame();
        Object.Destroy(go);
        Assert.True(go != null);
        Assert.NotNull(GameObject.Find("doomed"));
        EngineLoop.RunFrame();
        Assert.True(go == null);
        Assert.False(rec);
        Assert.False(ReferenceEquals(go, null));
        Assert.Null(GameObject.Find("doomed"));
        Assert.Equal(new[] { "Awake", "OnEnable", "Start", "Update", "Update", "OnDisable", "OnDestroy" }, rec.log.ToArray());
    }

    [Fact]
    public void CoroutineWaitForSecondsResumesAfterTheSimulatedTime()
    {
        var rec = new GameObject("c").AddComponent<Recorder>();
        EngineLoop.RunFrame();                                   // frame 1, time 0
        rec.StartCoroutine(rec.Wait(0.5f));                      // nested yield null: resumes at frame 2
        for (int i = 0; i < 40 && rec.resumed_frame < 0; i++)
            EngineLoop.RunFrame();
        Assert.Equal(32, rec.resumed_frame);                     // 0.5 s after frame 2 (time 1/60) is frame 32

        var stopped = new GameObject("s").AddComponent<Recorder>();
        stopped.StartCoroutine(stopped.Wait(0.1f));
        stopped.gameObject.SetActive(false);                     // deactivation stops its coroutines
        stopped.gameObject.SetActive(true);
        for (int i = 0; i < 20; i++)
            EngineLoop.RunFrame();
        Assert.Equal(-1, stopped.resumed_frame);
    }

    [Fact]
    public void StartRunsBeforeFirstUpdateAndOnlyWhileActiveAndEnabled()
    {
        var go = new GameObject("g");
        go.SetActive(false);
        var rec = go.AddComponent<Recorder>();
        rec.enabled = false;
        EngineLoop.RunFrame();
        Assert.Empty(rec.log);
        go.SetActive(true);
        Assert.Equal(new[] { "Awake" }, rec.log.ToArray());
        EngineLoop.RunFrame();
        rec.enabled = true;
        EngineLoop.RunFrame();
        EngineLoop.RunFrame();
        go.SetActive(false);
        EngineLoop.RunFrame();
        Assert.Equal(new[] { "Awake", "OnEnable", "Start", "Update", "Update", "OnDisable" }, rec.log.ToArray());
    }
}
