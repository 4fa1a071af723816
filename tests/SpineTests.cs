/*
 * Checks the spine's behaviour in the example's Scene, driving it only through
 * PlayerLoop.RunFrames, property changes and SendMessage, then asserting on bone names and
 * positions, the generated and collider meshes, the skin weights and what is printed. AssertBones,
 * PoseBone and Printed are the shared helpers: AssertBones reads the bones sorted by x, PoseBone
 * lifts bone+1 once the bones have started, and Printed captures Console output. xUnit builds a
 * new SpineTests for each test and runs the tests of one class one after another, so each test
 * starts from its own fresh Scene.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The jobs of ../shared/jobs.md, in the example's scene and through the stand-in's frame loop, one test after another.
public class SpineTests
{
    /// <summary>
    /// The Scene constructor clears PlayerLoop's static behaviour list, so behaviours left over
    /// from an earlier test never run in this one.
    /// </summary>
    readonly Scene scene = new Scene();

    // The bones along x from bone{first} on, each named by its x, lying at that x and at these heights.
    void AssertBones(int first, params float[] heights)
    {
        ProportionalEditing[] bones = scene.BonesAlongX();
        // The count is checked first, so a missing or extra bone fails here and not as an index
        // error in the loop.
        Assert.Equal(heights.Length, bones.Length);
        for (int index = 0; index < bones.Length; index++)
        {
            int x = first + index;
            // Only positive x gets a "+", since a negative int prints its own "-": with first = -2
            // the expected names are bone-2, bone-1, bone0, bone+1, bone+2.
            Assert.Equal("bone" + (x > 0 ? "+" : "") + x, bones[index].gameObject.name);
            // Assert.Equal goes through Vector3.Equals, so the positions need only agree within
            // 1e-5.
            Assert.Equal(new Vector3(x, heights[index], 0), bones[index].transform.position);
        }
    }

    // After the first two frames, the bones have started; bone+1 is then moved up by 1.
    Transform PoseBone()
    {
        PlayerLoop.RunFrames(2);
        Transform bone = scene.Bone("bone+1").transform;
        // This sets an absolute position: bone+1 rests at (1, 0, 0), so it is lifted by exactly 1.
        bone.position = new Vector3(1, 1, 0);
        return bone;
    }

    static string[] Printed(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter printed = new StringWriter();
        Console.SetOut(printed);
        try
        {
            action();
        }
        finally
        {
            // Restoring in finally puts the real console back even when the action throws, so
            // later tests still print normally.
            Console.SetOut(console);
        }
        // RemoveEmptyEntries drops the empty piece after the last newline, so the count is the
        // number of printed lines.
        return printed.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void FirstFrameGeneratesTheCapsule()
    {
        PlayerLoop.RunFrames(1);
        Assert.Equal("ProceduralCapsule", scene.mesh.name);
        Assert.Equal(208, scene.mesh.vertices.Length);
        Assert.Equal(360, scene.mesh.triangles.Length / 3);
        Vector3[] world = scene.World(scene.mesh);
        // The handles at -1 and +1 bound the default capsule in world x, checked to four decimals.
        Assert.Equal(-1, world.Min(v => v.x), 4);
        Assert.Equal(1, world.Max(v => v.x), 4);
    }

    [Fact]
    public void OddSegmentsAreMadeEvenAndThereIsAlwaysACentralLoop()
    {
        PlayerLoop.RunFrames(1);
        scene.spine.segments = 11;
        scene.spine.generate = true;
        PlayerLoop.RunFrames(1);
        // The generate flag is cleared after one frame, and the odd 11 segments are raised to 12,
        // which gives the same 208 vertices as the default.
        Assert.False(scene.spine.generate);
        Assert.Equal(12, scene.spine.segments);
        Assert.Equal(208, scene.mesh.vertices.Length);

        scene.spine.radius = 0.25f;
        scene.spine.generate = true;
        PlayerLoop.RunFrames(1);
        Assert.Equal(1, scene.spine.centralLoops);
        // At radius 0.25 there is still one central loop, and the vertex count drops from 208 to
        // 13 * 15 = 195.
        Assert.Equal(13 * 15, scene.mesh.vertices.Length);
    }

    [Fact]
    public void DraggingHandleFrontGrowsAndShrinksTheSpine()
    {
        PlayerLoop.RunFrames(1);
        scene.spine.handleFront.position = new Vector3(3.4f, 0, 0);
        PlayerLoop.RunFrames(1);
        // Worked numbers: with the back handle at -1, the height is 3.4 - (-1) = 4.4 and the
        // centre is (3.4 + -1) / 2 = 1.2.
        Assert.Equal(4.4f, scene.spine.height, 4);
        Assert.Equal(6, scene.spine.centralLoops);
        Assert.Equal(new Vector3(1.2f, 0, 0), scene.spine.transform.position);
        AssertBones(-2, 0, 0, 0, 0, 0, 0, 0);
        Vector3[] world = scene.World(scene.mesh);
        Assert.Equal(-1, world.Min(v => v.x), 4);
        Assert.Equal(3.4f, world.Max(v => v.x), 4);

        GameObject bone4 = scene.Bone("bone+4");
        scene.spine.handleFront.position = new Vector3(1.5f, 0, 0);
        PlayerLoop.RunFrames(1);
        AssertBones(-2, 0, 0, 0, 0, 0);
        // A destroyed object converts to false, so this checks that bone+4 was destroyed when the
        // spine shrank, not merely unlinked.
        Assert.False(bone4);
        Assert.Equal(2, scene.spine.bonesFront.Count);
    }

    [Fact]
    public void HandlesStayOnTheXAxisOutsideTheCapsule()
    {
        PlayerLoop.RunFrames(1);
        scene.spine.handleFront.position = new Vector3(0.5f, 2, 1);
        scene.spine.handleBack.position = new Vector3(-3.4f, 1, -1);
        PlayerLoop.RunFrames(1);
        // Lying inside the capsule, the front handle snaps back to x = 1, and any y and z are
        // dropped.
        Assert.Equal(Vector3.right, scene.spine.handleFront.position);
        Assert.Equal(new Vector3(-3.4f, 0, 0), scene.spine.handleBack.position);
        // The back handle at x = -3.4 puts bones down to bone-4.
        AssertBones(-4, 0, 0, 0, 0, 0, 0, 0);

        scene.spine.handleBack.position = new Vector3(0, 1, 0);
        PlayerLoop.RunFrames(1);
        Assert.Equal(Vector3.left, scene.spine.handleBack.position);
        AssertBones(-2, 0, 0, 0, 0, 0);
    }

    [Fact]
    public void SkinWeightsEachVertexByItsThreeClosestBonesAlongX()
    {
        // Vertices lie within 0.9 (full weight), 0.9 to 1.5 (the falloff, from 1 down to 0.5) or beyond 1.5 (none) from their bones, or within 0.25 along x.
        scene.spine.innerRadius = 0.9f;
        scene.spine.falloffRadius = 0.6f;
        scene.spine.falloff = AnimationCurve.Linear(0, 1, 1, 0.5f);
        PlayerLoop.RunFrames(1);
        SkinnedMeshRenderer renderer = scene.spine.GetComponent<SkinnedMeshRenderer>();
        // The renderer skins the very mesh object that the MeshFilter shows.
        Assert.Same(scene.mesh, renderer.sharedMesh);
        Assert.Equal(5, renderer.bones.Length);
        Assert.Equal(5, scene.mesh.bindposes.Length);
        BoneWeight1[] weights = scene.mesh.GetAllBoneWeights().ToArray();
        Vector3[] world = scene.World(scene.mesh);
        // Each vertex has exactly three weights, stored next to each other, so vertex v owns
        // entries v * 3 to v * 3 + 2.
        Assert.Equal(world.Length * 3, weights.Length);
        for (int v = 0; v < world.Length; v++)
        {
            BoneWeight1[] own = weights.Skip(v * 3).Take(3).ToArray();
            Assert.Equal(3, own.Select(w => w.boneIndex).Distinct().Count());
            // This is the third-smallest x distance from the vertex to any bone. Each chosen bone
            // may be no farther than this, within 1e-4, so ties may pick either bone.
            float third = renderer.bones.Select(b => Mathf.Abs(b.position.x - world[v].x)).OrderBy(dx => dx).ElementAt(2);
            float[] full = own.Select(w =>
            {
                Vector3 bone = renderer.bones[w.boneIndex].position;
                Assert.True(Mathf.Abs(bone.x - world[v].x) <= third + 1e-4f);
                float distance = Mathf.Abs(bone.x - world[v].x) < 0.25f ? 0 : Vector3.Distance(bone, world[v]);
                // Worked example: a distance of 1.2 lies in the falloff band, giving 1 - (0.3 /
                // 0.6) * 0.5 = 0.75.
                return distance <= 0.9f ? 1 : distance <= 1.5f ? 1 - (distance - 0.9f) / 0.6f * 0.5f : 0;
            }).ToArray();
            for (int b = 0; b < 3; b++)
            {
                // The expected weight is each raw value divided by the sum of the vertex's three
                // raw values, so the three weights add up to 1.
                Assert.Equal(full[b] / full.Sum(), own[b].weight, 4);
            }
        }
    }

    [Fact]
    public void UnskinRestsTheBonesAndSkinRestoresThePose()
    {
        Transform bone = PoseBone();
        bone.localScale = new Vector3(2, 2, 2);
        PlayerLoop.RunFrames(2);
        // The collider is read after two more frames, so it reflects the scaled pose that skin
        // must bring back.
        Vector3[] posed = scene.World(scene.colliderMesh);
        SkinnedMeshRenderer renderer = scene.spine.GetComponent<SkinnedMeshRenderer>();

        scene.spine.unskin = true;
        PlayerLoop.RunFrames(3);
        AssertBones(-2, 0, 0, 0, 0, 0);
        // Unskin returns bone+1 to its rest position and its scale to one.
        Assert.Equal(Vector3.one, bone.localScale);
        Assert.Empty(renderer.bones);
        Assert.Empty(scene.mesh.bindposes);

        scene.spine.skin = true;
        PlayerLoop.RunFrames(3);
        // After skin, bone+1 is at height 1 and each step along x away from it is a third lower:
        // bone0 and bone+2 at 2/3, bone-1 at 1/3, bone-2 at 0.
        AssertBones(-2, 0, 1f / 3, 2f / 3, 1, 2f / 3);
        Assert.Equal(new Vector3(2, 2, 2), bone.localScale);
        Assert.Equal(5, renderer.bones.Length);
        // Element by element, within Vector3's 1e-5 tolerance.
        Assert.Equal(posed, scene.World(scene.colliderMesh));
    }

    [Fact]
    public void ColliderFollowsAPosedBone()
    {
        PlayerLoop.RunFrames(1);
        Mesh collider = scene.colliderMesh;
        // Before any pose, the collider matches the unskinned mesh vertex for vertex.
        Assert.Equal(scene.mesh.vertices, collider.vertices);
        PoseBone();
        PlayerLoop.RunFrames(2);
        // One baked mesh serves every frame.
        Assert.Same(collider, scene.colliderMesh);
        // The front tip is bone+1's, bone0's and bone+2's in equal parts.
        Vector3 tip = scene.World(collider).Last();
        // Worked number: (1 + 2/3 + 2/3) / 3 = 7/9, about 0.78.
        Assert.Equal(new Vector3(1, (1 + 2f / 3 + 2f / 3) / 3, 0), tip);
    }

    [Fact]
    public void ResetRestoresTheDefaultSpine()
    {
        PlayerLoop.RunFrames(1);
        scene.spine.handleFront.position = new Vector3(3.4f, 0, 0);
        scene.spine.radius = 2;
        scene.spine.segments = 20;
        PlayerLoop.RunFrames(1);
        scene.spine.gameObject.SendMessage("Reset");
        // Reset acts at once inside SendMessage, with no frame run, so the defaults can be read
        // straight away.
        Assert.Equal(2, scene.spine.height);
        Assert.Equal(1, scene.spine.radius);
        Assert.Equal(12, scene.spine.segments);
        Assert.Equal(Vector3.zero, scene.spine.transform.position);
        Assert.Equal(Vector3.right, scene.spine.handleFront.position);
        Assert.Equal(Vector3.left, scene.spine.handleBack.position);

        PlayerLoop.RunFrames(1);
        // One frame after Reset, the default 208-vertex mesh and the bones from bone-2 to bone+2
        // are back.
        Assert.Equal(208, scene.mesh.vertices.Length);
        AssertBones(-2, 0, 0, 0, 0, 0);
    }

    [Fact]
    public void StartGivesBone0ItsProportionalEditing()
    {
        PlayerLoop.RunFrames(1);
        ProportionalEditing pe = scene.spine.bone0.GetComponent<ProportionalEditing>();
        // The bone gets the spine's own curve instance, not a copy.
        Assert.Same(scene.spine.proportionalEditingFalloff, pe.falloff);
        Assert.Equal(3, pe.radius);
    }

    [Fact]
    public void MovingOneBoneDragsTheOthersOnce()
    {
        string[] printed = Printed(() =>
        {
            PoseBone();
            PlayerLoop.RunFrames(5);
        });
        AssertBones(-2, 0, 1f / 3, 2f / 3, 1, 2f / 3);
        // Seven frames run in all, yet there are only four lines, one for each of the other four
        // bones, so the drag is not printed again in later frames.
        Assert.Equal(4, printed.Length);
        Assert.All(printed, line => Assert.StartsWith("Displacement(0.00, 1.00, 0.00) e follow ", line));
    }

    [Fact]
    public void GizmosDrawASphereAtEachBone()
    {
        PlayerLoop.RunFrames(1);
        string[] printed = Printed(() => scene.spine.gameObject.SendMessage("OnDrawGizmos"));
        // The strings are compared exactly: the back bones print negative zeros as -0.00, and
        // bone0's sphere comes last with radius 0.3.
        Assert.Equal(new[]
        {
            "Sphere at (1.00, 0.00, 0.00) radius 0.2", "Sphere at (2.00, 0.00, 0.00) radius 0.2",
            "Sphere at (-1.00, -0.00, -0.00) radius 0.2", "Sphere at (-2.00, -0.00, -0.00) radius 0.2",
            "Sphere at (0.00, 0.00, 0.00) radius 0.3"
        }, printed);
    }
}
