// The example does Unity's part: it builds the scene a user sets up in the editor, runs the frames of a user's
// session through the stand-in's frame loop, and prints after each step what the user would look at.
using System;
using System.Linq;
using UnityEngine;

// Each Step below runs two frames and prints the bones, the mesh size and the collider's extent.
Scene scene = new Scene();
scene.Step("First frame");
// As the drag test checks: height 3.4 - (-1) = 4.4, the spine centred at x = 1.2, and bones from
// bone-2 to bone+4.
scene.spine.handleFront.position = new Vector3(3.4f, 0, 0);
scene.Step("handleFront dragged to x = 3.4");
// Bone throws if no bone of that name exists; bone+1 is there after the drag.
Transform bone = scene.Bone("bone+1").transform;
bone.position = bone.position + new Vector3(0, 1, 0);
scene.Step("bone+1 moved up by 1");
// Unskin rests the bones; skin then restores the pose, as the skin test checks.
scene.spine.unskin = true;
scene.Step("unskin ticked");
scene.spine.skin = true;
scene.Step("skin ticked");
scene.spine.handleFront.position = new Vector3(1.5f, 0, 0);
scene.Step("handleFront back to x = 1.5");
// SendMessage reaches Reset even when it is private; the mesh is rebuilt in the next Step's
// frames.
scene.spine.gameObject.SendMessage("Reset");
scene.Step("Reset");
Console.WriteLine("OnDrawGizmos:");
scene.spine.gameObject.SendMessage("OnDrawGizmos");

// The scene of ../shared/jobs.md, as a user sets it up in the editor.
public class Scene
{
    public readonly GameObject root = new GameObject("Root");
    public readonly ProceduralSpine spine;

    public Scene()
    {
        // PlayerLoop keeps behaviours in a static list, so an earlier Scene's behaviours would
        // otherwise keep running.
        PlayerLoop.Clear();
        GameObject spineObject = Child("Spine", Vector3.zero);
        spineObject.transform.rotation = Quaternion.Euler(0, 0, 90);
        spineObject.AddComponent<MeshFilter>();
        spineObject.AddComponent<SkinnedMeshRenderer>();
        spineObject.AddComponent<MeshCollider>();
        spine = spineObject.AddComponent<ProceduralSpine>();
        spine.bone0 = Child("bone0", Vector3.zero);
        spine.handleFront = Child("handleFront", Vector3.right).transform;
        spine.handleBack = Child("handleBack", Vector3.left).transform;
        spine.falloff = AnimationCurve.Linear(0, 1, 1, 0);
        spine.proportionalEditingFalloff = AnimationCurve.Linear(0, 1, 1, 0);
        spine.proportionalEditingRadius = 3;
    }

    GameObject Child(string name, Vector3 position)
    {
        GameObject child = new GameObject(name);
        child.transform.position = position;
        child.transform.parent = root.transform;
        return child;
    }

    public Mesh mesh => spine.GetComponent<MeshFilter>().sharedMesh;
    public Mesh colliderMesh => spine.GetComponent<MeshCollider>().sharedMesh;

    public GameObject Bone(string name) => root.GetComponentsInChildren<ProportionalEditing>().Select(pe => pe.gameObject).First(bone => bone.name == name);

    // The bones, each with its ProportionalEditing, along x.
    public ProportionalEditing[] BonesAlongX() => root.GetComponentsInChildren<ProportionalEditing>().OrderBy(pe => pe.transform.position.x).ToArray();

    // A mesh's vertices where the user sees them.
    public Vector3[] World(Mesh mesh) => mesh.vertices.Select(spine.transform.TransformPoint).ToArray();

    // Two frames: the collider is baked before the bones' proportional editing runs in a frame.
    public void Step(string step)
    {
        PlayerLoop.RunFrames(2);
        Vector3[] collider = World(colliderMesh);
        Console.WriteLine(step + ":");
        Console.WriteLine("  bones: " + string.Join(", ", BonesAlongX().Select(pe => pe.gameObject.name + " " + pe.transform.position)));
        Console.WriteLine("  mesh: " + mesh.vertices.Length + " vertices, " + mesh.triangles.Length / 3 + " triangles");
        Console.WriteLine("  collider: x from {0:F2} to {1:F2}, y from {2:F2} to {3:F2}",
            collider.Min(v => v.x), collider.Max(v => v.x), collider.Min(v => v.y), collider.Max(v => v.y));
    }
}
