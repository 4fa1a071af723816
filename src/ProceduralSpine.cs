using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Unity.Collections;
using UnityEngine;

/// Build a capsule mesh from two halves of a sphere, and a longitudinal strip
/// We could create it in 3 (or more) parts but it is way simpler this way despite being kind of inefficient
/// This simple script allows also the guy who rigs to extend the surface
[RequireComponent(typeof(MeshFilter))]
public class ProceduralSpine : MonoBehaviour
{
    /// <summary>
    /// Overwritten from the handles each time the mesh is generated.
    /// </summary>
    public float height = 2;
    public float radius = 1;
    /// <summary>
    /// Rounded up to even when the mesh is generated.
    /// </summary>
    public int segments = 12;

    // Distance within which a bone has full influence on a vertex.
    public float innerRadius = 1.0f;

    // Vertices closer than this along x to a bone ignore their distance to it.
    public float xThreshold = 0.25f;

    // The falloff of the influence of the bones as we go farther away from them.
    public float falloffRadius = 1;

    List<Vector3> bones_rest_front = new List<Vector3>();
    List<Vector3> bones_rest_back = new List<Vector3>();

    List<Vector3> bones_pose_front = new List<Vector3>();
    List<Vector3> bones_pose_back = new List<Vector3>();

    public List<Vector3> bones_scale_front = new List<Vector3>();
    public List<Vector3> bones_scale_back = new List<Vector3>();

    public Vector3 bone0_scale = Vector3.one;

    /// <summary>
    /// Derived from height on generation, not read as an input.
    /// </summary>
    public int centralLoops;

    public Transform handleFront;
    public Transform handleBack;

    /// <summary>
    /// Handle positions seen last frame; any difference triggers a rebuild and re-skin.
    /// </summary>
    public Vector3 oldHandleFrontPos;
    public Vector3 oldHandleBackPos;

    public AnimationCurve falloff;

    Vector3 bone0_pose;
    Vector3 bones_pose_central;

    // The collider's mesh, baked anew each frame.
    Mesh bakedMesh;

    bool skinnedOnce = false;


    /// <summary>
    /// Hold the renderer's bones and bindposes from before Skin, for Unskin to put back.
    /// </summary>
    Transform[] null_bones = new Transform[1];
    Matrix4x4[] null_bindPose = new Matrix4x4[1];

    // The bones that the mesh is skinned to are saved to be able to restore after re-skinning.
    public List<GameObject> bonesFront = new List<GameObject>();
    public List<GameObject> bonesBack = new List<GameObject>();

    public GameObject bone0;

    public bool generate;
    public bool skin;
    public bool unskin;

    public AnimationCurve proportionalEditingFalloff;
    public float proportionalEditingRadius;

    void Start()
    {
        ProportionalEditing pe = bone0.AddComponent<ProportionalEditing>();
        pe.falloff = proportionalEditingFalloff;
        pe.radius = proportionalEditingRadius;
    }

    void Update()
    {
        // A handle move rebuilds bones and mesh and re-binds them. Handles are snapped onto the x
        // axis, the front one at x >= 1 and the back one at x <= -1.
        if (handleFront.transform.position != oldHandleFrontPos ||
            handleBack.transform.position != oldHandleBackPos)
        {
            if (handleFront.transform.position.x < 1)
            {
                handleFront.transform.position = Vector3.right;
            }
            else
            {
                handleFront.transform.position = Vector3.right * handleFront.transform.position.x;
            }
            if (handleBack.transform.position.x > -1)
            {
                handleBack.transform.position = Vector3.left;
            }
            else
            {
                handleBack.transform.position = Vector3.right * handleBack.transform.position.x;
            }

            // Bones go back to rest first so the new mesh is bound in rest space; Skin then
            // reapplies the saved pose. Before the first Skin there is no rest to return to.
            if (skinnedOnce) Unskin();
            GenerateMesh();
            Skin();
        }

        if (generate)
        {
            GenerateMesh();
            generate = false;
        }

        if (skin)
        {
            Skin();
            skin = false;
        }

        if (unskin)
        {
            Unskin();
        }

        // Read after the snap above, so the snap itself does not count as a move next frame.
        oldHandleFrontPos = handleFront.transform.position;
        oldHandleBackPos = handleBack.transform.position;

        // The collider follows the deformed shape, so the skinned result is baked every frame.
        if (!bakedMesh) bakedMesh = new Mesh();
        GetComponent<SkinnedMeshRenderer>().BakeMesh(bakedMesh);
        // The collider mesh won't recalculate unless we null it first.
        GetComponent<MeshCollider>().sharedMesh = null;
        GetComponent<MeshCollider>().sharedMesh = bakedMesh;
    }

    void Reset()
    {
        height = 2;
        radius = 1;
        segments = 12;
        centralLoops = 0;

        transform.position = Vector3.zero;
        if (handleFront) handleFront.position = Vector3.right;
        if (handleBack) handleBack.position = Vector3.left;
    }

    void UseHandles()
    {
        // Handles at +-1 mean no extension. E.g. front at x=3, back at x=-2, radius 1: front 2,
        // back 1, height 5, and the object shifts +0.5 on x to sit between them.
        float front = Mathf.Abs(handleFront.position.x - 1.0f);
        float back = Mathf.Abs(handleBack.position.x + 1.0f);

        height = radius * 2 + front + back;
        gameObject.transform.position = Vector3.right * front / 2.0f + Vector3.left * back / 2.0f;

        // Extensions 2 and 1 give 4 front and 3 back bones.
        CreateBones(bonesFront, front + 1, 1.0f);
        CreateBones(bonesBack, back + 1, -1.0f);
    }

    /// <summary>
    /// Grows or trims one side to (int)extend + 1 bones. Kept bones are not moved; new bone i goes
    /// at x = sign * i, e.g. extend 3.0 gives bones at 1..4.
    /// </summary>
    void CreateBones(List<GameObject> bones, float extend, float sign)
    {
        // extend is always positive.
        int max_bones = (int)extend + 1;
        int bone_count = bones.Count;
        List<Vector3> rest_positions;
        List<Vector3> pose_positions;
        List<Vector3> scales;
        string s_sign;
        if (sign > 0)
        {
            rest_positions = bones_rest_front;
            pose_positions = bones_pose_front;
            scales = bones_scale_front;
            s_sign = "+";
        }
        else
        {
            rest_positions = bones_rest_back;
            pose_positions = bones_pose_back;
            scales = bones_scale_back;
            s_sign = "-";
        }

        if (max_bones > bone_count)
        {
            for (int i = bone_count + 1; i <= max_bones; i++)
            {
                GameObject bone = new GameObject("bone" + s_sign + i);
                bone.transform.position = sign * Vector3.right * i;
                // Siblings of this object, so they ignore its recentring and the parent's
                // GetComponentsInChildren finds them for proportional editing.
                bone.transform.parent = transform.parent;
                ProportionalEditing pe = bone.AddComponent<ProportionalEditing>();
                pe.falloff = proportionalEditingFalloff;
                pe.radius = proportionalEditingRadius;

                bones.Add(bone);
            }
        }

        // Trailing bones are dropped with their saved rest, pose and scale entries so those lists
        // stay index-aligned; the lists may be shorter, hence the checks.
        while (max_bones < bones.Count)
        {
            GameObject last_bone = bones.Last();
            int last_bone_pos = bones.Count;
            bones.RemoveAt(last_bone_pos - 1);
            if (last_bone_pos <= rest_positions.Count) rest_positions.RemoveAt(last_bone_pos - 1);
            if (last_bone_pos <= pose_positions.Count) pose_positions.RemoveAt(last_bone_pos - 1);
            if (last_bone_pos <= scales.Count) scales.RemoveAt(last_bone_pos - 1);
            Destroy(last_bone);
        }
    }

    void GenerateMesh()
    {
        UseHandles();
        // About two loops per unit of height, at least one; height 5 gives 8.
        centralLoops = Mathf.Max(1, (int)((height - 1.0f) * 2.0f));

        // An even count gives an odd ring count, so both halves meet at the middle ring: 12
        // segments give 13 rings, rows 0..6 on top and 6..12 below, row 6 emitted once per half.
        if (segments % 2 != 0) segments++;
        int verticalSegments = segments + 1;

        // There are a variable amount of central loops to achieve uniform distance between loops.

        float[] vsin = new float[verticalSegments];
        float[] vcos = new float[verticalSegments];
        float[] hsin = new float[verticalSegments];
        float[] hcos = new float[verticalSegments];

        float v_angle = 0;
        float h_angle = 0;

        // v_angle runs around 0..360 degrees, h_angle pole to pole 0..180. Columns 0 and segments
        // both sit at 0/360, duplicating the seam so u can run from 1 down to 0.
        for (int i = 0; i < verticalSegments; i++)
        {
            vsin[i] = Mathf.Sin(v_angle * Mathf.Deg2Rad);
            vcos[i] = Mathf.Cos(v_angle * Mathf.Deg2Rad);

            hcos[i] = Mathf.Cos(h_angle * Mathf.Deg2Rad);
            hsin[i] = Mathf.Sin(h_angle * Mathf.Deg2Rad);

            v_angle += 360.0f / segments;
            h_angle += 180.0f / segments;
        }

        // Rows: two halves of segments / 2 + 1 rings plus the central loops, each verticalSegments
        // wide. Unity's default 16-bit index format caps this at 65535 vertices.
        Vector3[] vertices = new Vector3[verticalSegments * (verticalSegments + 1 + centralLoops)];

        Vector2[] uv = new Vector2[vertices.Length];

        int v = 0;

        // There are only radius radiuses and 2 centers, height - diameter = distance between the centers
        // So distance between centers / 2 = distance above/below (0,0,0)
        float innerHeight = (height - radius * 2.0f) * 0.5f;

        // Keeps the hemisphere centers from crossing when height is below the diameter.
        if (innerHeight < 0)
        {
            innerHeight = 0;
        }

        float uvInc = 1.0f / (verticalSegments - 1);

        for (int j = 0; j < Mathf.CeilToInt(verticalSegments * 0.5f); j++)
        {
            for (int i = 0; i < verticalSegments; i++)
            {
                vertices[v] = new Vector3(vsin[i] * hsin[j], hcos[j], vcos[i] * hsin[j]) * radius;
                // Adjust for center above/below zero.
                vertices[v].y = innerHeight + vertices[v].y;

                float u = 1.0f - (uvInc * i);
                // Shift the vectors by height
                float vy = (vertices[v].y + height * 0.5f) / height;

                uv[v] = new Vector2(u, vy);

                v++;
            }
        }

        // Loops split the gap between the two equator rings evenly without touching them: height
        // 5, radius 1, 8 loops give spacing 3 / 9, about 0.33.
        float loopSpacing = (height - radius * 2.0f) / (centralLoops + 1);
        for (int vertLoop = 1; vertLoop <= centralLoops; vertLoop++)
        {
            for (int i = 0; i < verticalSegments; i++)
            {
                vertices[v] = new Vector3(vsin[i] * radius, innerHeight - vertLoop * loopSpacing, vcos[i] * radius);
                float u = 1.0f - (uvInc * i);
                float vy = (vertices[v].y + height * 0.5f) / height;
                uv[v] = new Vector2(u, vy);
                v++;
            }
        }

        for (int j = Mathf.FloorToInt(verticalSegments * 0.5f); j < verticalSegments; j++)
        {
            for (int i = 0; i < verticalSegments; i++)
            {
                vertices[v] = new Vector3(vsin[i] * hsin[j], hcos[j], vcos[i] * hsin[j]) * radius;
                vertices[v].y = -innerHeight + vertices[v].y;

                float u = 1.0f - (uvInc * i);
                float vy = (vertices[v].y + height * 0.5f) / height;
                uv[v] = new Vector2(u, vy);
                v++;
            }
        }

        // half of a capsule is filled with (verticalSegments - 1) squares of 2 triangles (maybe more if we have more rings for aesthetic reasons)
        int[] triangles = new int[segments * (segments + 1 + centralLoops) * 2 * 3];

        int t = 0;
        int triangleIndex = 0;
        // One strip of quads between each pair of consecutive rows, row stride segments + 1; each
        // quad is two triangles sharing the diagonal from (t, i) to (t + 1, i + 1).
        for (; t < segments + 1 + centralLoops; t++)
        {
            for (int i = 0; i < segments; i++)
            {
                triangles[triangleIndex] = (t * (segments + 1)) + i;
                triangles[triangleIndex + 1] = (t + 1) * (segments + 1) + i;
                triangles[triangleIndex + 2] = (t + 1) * (segments + 1) + i + 1;
                triangles[triangleIndex + 3] = t * (segments + 1) + i + 1;
                triangles[triangleIndex + 4] = t * (segments + 1) + i;
                triangles[triangleIndex + 5] = (t + 1) * (segments + 1) + i + 1;

                triangleIndex += 6;
            }
        }

        MeshFilter filter = GetComponent<MeshFilter>();
        Mesh mesh = filter.sharedMesh;

        if (!mesh)
        {
            mesh = new Mesh();
            filter.sharedMesh = mesh;
        }

        // Clear first so old triangles never index past a shorter new vertex array. The shared
        // mesh is rebuilt in place, so whatever holds it sees the new shape.
        mesh.Clear();
        mesh.name = "ProceduralCapsule";
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.triangles = triangles;

        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        mesh.Optimize();
    }

    /// Returns the three bones closest to the vertex along x.
    List<GameObject> GetClosestBones(Vector3 vertPos)
    {
        // Once UseHandles has run there are at least two bones per side plus bone0, so three are
        // always found. Ties keep concatenation order since OrderBy is stable.
        return bonesFront.Concat(bonesBack).Append(bone0).OrderBy(
                b => Mathf.Abs(vertPos.x - b.transform.position.x)
            ).Take(3).ToList();
    }

    /// <summary>
    /// 1 up to innerRadius, then the curve over the next falloffRadius, then 0. E.g. inner 1,
    /// falloff 1, distance 1.5 evaluates the curve at 0.5. A zero falloffRadius never divides, as
    /// distance == innerRadius takes the first branch.
    /// </summary>
    float WeightByDistance(float distance)
    {
        if (distance <= innerRadius)
        {
            return 1;
        }

        if (distance - innerRadius <= falloffRadius)
        {
            float t = (distance - innerRadius) / falloffRadius;
            return Mathf.Clamp01(falloff.Evaluate(t));
        }
        return 0;
    }

    // Bones are in a array with the form
    // [-3, -2, -1, 0, 1, 2, 3]
    // We can use this function to convert those positions to array indexes
    int BoneIndexByPos(int pos)
    {
        // Front bone k maps to k - 1, back bone -k to front count + k - 1, center last. With 4
        // front and 3 back: 2 -> 1, -1 -> 4, -3 -> 6, 0 -> 7.
        if (pos > 0)
        {
            return pos - 1;
        }
        else if (pos < 0)
        {
            return bonesFront.Count - 1 + Mathf.Abs(pos);
        }
        else
        {
            return bonesFront.Count + bonesBack.Count;
        }
    }

    void Skin()
    {
        SkinnedMeshRenderer renderer = GetComponent<SkinnedMeshRenderer>();

        // Current positions become the rest that Unskin returns to.
        bones_rest_front.Clear();
        bones_rest_back.Clear();

        for (int index = 0; index < bonesFront.Count; index++)
        {
            bones_rest_front.Add(bonesFront[index].transform.position);
        }

        for (int index = 0; index < bonesBack.Count; index++)
        {
            bones_rest_back.Add(bonesBack[index].transform.position);
        }

        MeshFilter filter = GetComponent<MeshFilter>();
        Mesh mesh = filter.sharedMesh;

        int vertexCount = mesh.vertices.Length;

        // One bone is added at the center
        int boneCount = bonesFront.Count + bonesBack.Count + 1;
        Transform[] bones = new Transform[boneCount];
        Matrix4x4[] bindPose = new Matrix4x4[boneCount];

        // bone.transform.worldToLocalMatrix is the skeletons local space at rest
        // transform.localToWorldMatrix is the root objects space at rest 
        for (int index = 0; index < bonesFront.Count; index++)
        {
            int pos = index + 1;
            int arr_pos = BoneIndexByPos(pos);
            bones[arr_pos] = bonesFront[index].transform;
            bindPose[arr_pos] = bones[arr_pos].transform.worldToLocalMatrix * transform.localToWorldMatrix;
        }

        for (int index = 0; index < bonesBack.Count; index++)
        {
            int pos = -1 * (index + 1);
            int arr_pos = BoneIndexByPos(pos);
            bones[arr_pos] = bonesBack[index].transform;
            bindPose[arr_pos] = bones[arr_pos].transform.worldToLocalMatrix * transform.localToWorldMatrix;
        }

        int central_pos = BoneIndexByPos(0);
        bones[central_pos] = bone0.transform;
        bindPose[central_pos] = bone0.transform.worldToLocalMatrix * transform.localToWorldMatrix;

        var allBoneWeights = new BoneWeight1[vertexCount * 3];
        var bonesPerVertex = new byte[vertexCount];

        for (int vert = 0; vert < vertexCount; vert++)
        {
            bonesPerVertex[vert] = 3;

            Vector3 v = filter.transform.TransformPoint(mesh.vertices[vert]);

            List<GameObject> b = GetClosestBones(v);
            int weightIndex = vert * 3;
            for (int b_i = 0; b_i < 3; b_i++)
            {
                // The slot comes from x truncated toward zero, e.g. 2.7 -> bone 2, -0.4 -> the
                // center bone.
                int bone_pos = (int)b[b_i].transform.position.x;
                float dx = Mathf.Abs(b[b_i].transform.position.x - v.x);
                float dist = Vector3.Distance(b[b_i].transform.position, v);
                if (dx < xThreshold)
                {
                    // Vertices at the bone's x get its full weight.
                    dist = 0;
                }
                allBoneWeights[weightIndex + b_i].boneIndex = BoneIndexByPos(bone_pos);
                allBoneWeights[weightIndex + b_i].weight = WeightByDistance(dist);
            }

            // Renormalize the weights of the vertex.
            float w = allBoneWeights[weightIndex].weight + allBoneWeights[weightIndex + 1].weight + allBoneWeights[weightIndex + 2].weight;
            // All three weights zero: divide by 1 and leave them zero. Otherwise e.g. 1, 0.5, 0.5
            // become 0.5, 0.25, 0.25.
            if (Mathf.Approximately(w, 0))
            {
                w = 1;
            }
            for (int b_i = 0; b_i < 3; b_i++)
            {
                allBoneWeights[weightIndex + b_i].weight = allBoneWeights[weightIndex + b_i].weight / w;
            }
        }

        // Temp allocations, released right after SetBoneWeights has taken the data.
        NativeArray<byte> unityBonesPerVertex = new NativeArray<byte>(bonesPerVertex, Allocator.Temp);
        NativeArray<BoneWeight1> unityBoneWeights = new NativeArray<BoneWeight1>(allBoneWeights, Allocator.Temp);

        mesh.SetBoneWeights(unityBonesPerVertex, unityBoneWeights);

        unityBonesPerVertex.Dispose();
        unityBoneWeights.Dispose();

        null_bindPose = mesh.bindposes;
        null_bones = renderer.bones;

        // The skeleton is moved to rest.
        renderer.bones = bones;
        mesh.bindposes = bindPose;
        renderer.sharedMesh = mesh;

        // The pose saved by Unskin goes back onto bones now bound at rest, which deforms the new
        // mesh into it. Skipped when the front side has fewer bones than were saved.
        if (bones_pose_front.Count <= bonesFront.Count)
        {
            for (int index = 0; index < bones_pose_front.Count; index++)
            {
                bonesFront[index].transform.position = bones_pose_front[index];
                bonesFront[index].transform.localScale = bones_scale_front[index];
            }

            for (int index = 0; index < bones_pose_back.Count; index++)
            {
                bonesBack[index].transform.position = bones_pose_back[index];
                bonesBack[index].transform.localScale = bones_scale_back[index];
            }

            // Before any Unskin, bone0_pose is still the zero vector.
            bone0.transform.position = bone0_pose;
            bone0.transform.localScale = bone0_scale;
            // The bones' proportional editing must not take this move for a user's edit.
            foreach (ProportionalEditing pe in transform.parent.gameObject.GetComponentsInChildren<ProportionalEditing>()) pe.oldPos = pe.transform.position;
        }

        skinnedOnce = true;
        skin = false;
    }

    /// <summary>
    /// Saves pose and scales, returns bones to the rest from Skin at unit scale, and restores the
    /// renderer's previous bones and bindposes. Bones added since Skin have no rest entry and stay
    /// put.
    /// </summary>
    void Unskin()
    {
        SkinnedMeshRenderer renderer = GetComponent<SkinnedMeshRenderer>();

        MeshFilter filter = GetComponent<MeshFilter>();
        Mesh mesh = filter.sharedMesh;

        bones_pose_front.Clear();
        bones_pose_back.Clear();

        bones_scale_front.Clear();
        bones_scale_back.Clear();

        for (int index = 0; index < bonesFront.Count; index++)
        {
            bones_pose_front.Add(bonesFront[index].transform.position);
            bones_scale_front.Add(bonesFront[index].transform.localScale);
        }

        for (int index = 0; index < bonesBack.Count; index++)
        {
            bones_pose_back.Add(bonesBack[index].transform.position);
            bones_scale_back.Add(bonesBack[index].transform.localScale);
        }

        bone0_pose = bone0.transform.position;
        bone0_scale = bone0.transform.localScale;

        for (int index = 0; index < bones_rest_front.Count; index++)
        {
            bonesFront[index].transform.position = bones_rest_front[index];
            bonesFront[index].transform.localScale = Vector3.one;
        }

        for (int index = 0; index < bones_rest_back.Count; index++)
        {
            bonesBack[index].transform.position = bones_rest_back[index];
            bonesBack[index].transform.localScale = Vector3.one;
        }

        // bone0's rest is always the origin.
        bone0.transform.position = Vector3.zero;
        bone0.transform.localScale = Vector3.one;
        // The bones' proportional editing must not take this move for a user's edit.
        foreach (ProportionalEditing pe in transform.parent.gameObject.GetComponentsInChildren<ProportionalEditing>()) pe.oldPos = pe.transform.position;

        renderer.bones = null_bones;
        mesh.bindposes = null_bindPose;

        unskin = false;
    }

    void OnDrawGizmos()
    {
        for (int index = 0; index < bonesFront.Count; index++)
        {
            Gizmos.DrawSphere(bonesFront[index].transform.position, 0.2f);
        }

        for (int index = 0; index < bonesBack.Count; index++)
        {
            Gizmos.DrawSphere(bonesBack[index].transform.position, 0.2f);
        }

        // The center bone is drawn larger.
        Gizmos.DrawSphere(bone0.transform.position, 0.3f);
    }
}
