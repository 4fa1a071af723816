/*
 * Drags sibling objects along when this one moves, each weighted by a falloff curve of starting
 * x-distance. Update triggers ProportionalEdit after a move of 0.01 or more; the static isEditing
 * flag blocks re-entry across instances.
 */
using System.Collections.Generic;
using UnityEngine;

public class ProportionalEditing : MonoBehaviour
{
    public float initialPos;
    public Vector3 oldPos;

    public AnimationCurve falloff;
    public float radius;

    public List<GameObject> allBones;

    static bool isEditing = false;

    void ProportionalEdit()
    {
        allBones = new List<GameObject>();
        ProportionalEditing[] peditings = transform.parent.gameObject.GetComponentsInChildren<ProportionalEditing>();
        foreach (ProportionalEditing pe in peditings)
        {
            if (pe.gameObject != gameObject)
            {
                allBones.Add(pe.gameObject);
            }
        }

        for (int index = 0; index < allBones.Count; index++)
        {
            GameObject bone = allBones[index];
            // Starting x of 0 and 2 with radius 4 gives 0.5 as the curve input.
            float normalized = Mathf.Abs(initialPos - bone.GetComponent<ProportionalEditing>().initialPos) / radius;
            Vector3 displacement = transform.position - oldPos;

            float f = falloff.Evaluate(normalized);
            bone.transform.position = bone.transform.position + (displacement * f);
            // Resetting the sibling's oldPos keeps its own Update from treating this offset as a
            // user move and propagating it back.
            bone.GetComponent<ProportionalEditing>().oldPos = bone.transform.position;
            print("Displacement" + displacement.ToString() + " e follow " + f.ToString());
        }
    }

    void Start()
    {
        // Only x is recorded, so the falloff distance ignores y and z.
        initialPos = transform.position.x;
        oldPos = transform.position;
    }

    void Update()
    {
        if (Vector3.Magnitude(oldPos - transform.position) < 0.01f)
        {
            return;
        }

        if (isEditing) return;

        isEditing = true;
        ProportionalEdit();
        oldPos = transform.position;
        isEditing = false;
    }
}
