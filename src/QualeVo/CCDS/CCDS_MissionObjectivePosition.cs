using System.Collections.Generic;
using UnityEngine;

namespace QualeVo.CCDS
{
    [AddComponentMenu("ValvoLor Games/CCDS/Missions/CCDS MissionObjective Position")]
    public class CCDS_MissionObjectivePosition : ACCDS_Component
    {
        [Tooltip("Missions that are using this position. This list is automatically populated by the editor script.")]
        public List<ACCDS_Mission> assignedByMissions = new List<ACCDS_Mission>();
        [Tooltip("Grid spacing for child spawn positions in 2x2 layout.")]
        [Range(2f, 10f)]
        public float gridSpacing = 5f;

        // Creates 2x2 grid of child spawn positions (P1_Spawn, P2_Spawn, P3_Spawn, P4_Spawn)
        public void CreateChildPositions()
        {
            // Safety: Cannot create children on child spawn positions
            if (transform.parent != null && transform.parent.TryGetComponent<CCDS_MissionObjectivePosition>(out _))
            {
                CCDS.DebugLogWarning("Cannot create child positions on a child position! This operation is only allowed on root/parent positions.");
                return;
            }

            // Any earlier child spawn positions are removed first, so calling this again rebuilds
            // the grid instead of adding a second set of four.
            ClearChildPositions();
            string[] names = new string[] { "P1_Spawn", "P2_Spawn", "P3_Spawn", "P4_Spawn" };
            // Each offset is half the cell apart from the centre on X and Z, so with gridSpacing 5
            // the children sit at (±5, 0, ±5) and adjacent spawns are 10 units apart.
            Vector3[] offsets = new Vector3[]
            {
                new Vector3(-gridSpacing, 0, -gridSpacing), // P1
                new Vector3(gridSpacing, 0, -gridSpacing),  // P2
                new Vector3(-gridSpacing, 0, gridSpacing),  // P3
                new Vector3(gridSpacing, 0, gridSpacing)    // P4
            };

            for (int i = 0; i < 4; i++)
            {
                GameObject child = new GameObject(names[i]);
                child.transform.SetParent(transform);
                child.transform.localPosition = offsets[i];
                // Local rotation is reset so every child faces the same way as this parent.
                child.transform.localRotation = Quaternion.identity;
                // Each child gets its own component, which is how ClearChildPositions finds it
                // again and how the parent check blocks nesting further grids.
                child.AddComponent<CCDS_MissionObjectivePosition>();
            }
        }

        // Removes all child CCDS_MissionObjectivePosition components
        public void ClearChildPositions()
        {
            // Children are collected first and destroyed afterwards so the loop over childCount is
            // not walking a hierarchy that changes under it.
            List<Transform> childrenToDestroy = new List<Transform>();

            // Find all child objects with CCDS_MissionObjectivePosition component
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform child = transform.GetChild(i);
                if (child.TryGetComponent<CCDS_MissionObjectivePosition>(out _))
                {
                    childrenToDestroy.Add(child);
                }
            }

            // Destroy all found children
            foreach (Transform child in childrenToDestroy)
            {
                // In play mode Object.Destroy is deferred to the end of the frame, so the children
                // still exist until then; outside play mode they are removed at once.
                if (Application.isPlaying)
                    Object.Destroy(child.gameObject);
                else
                    Object.DestroyImmediate(child.gameObject);
            }
        }

        // Migrates old array-based spawn positions to new child-based system
        // Assigns up to 4 old positions to child positions, handles null entries by skipping them
        public void MigrateFromArrayToChildren(CCDS_MissionObjectivePosition[] oldArray)
        {
            // A null or empty array returns before ClearChildPositions, so existing children are
            // kept.
            if (oldArray == null || oldArray.Length == 0)
                return;

            ClearChildPositions();

            // Assign old array positions to new child positions (max 4)
            for (int i = 0; i < Mathf.Min(oldArray.Length, 4); i++)
            {
                // A null entry leaves its slot empty but keeps the numbering, so entries 0 and 2
                // give P1_Spawn and P3_Spawn with no P2_Spawn.
                if (oldArray[i] == null)
                    continue; // Skip null entries

                // Create new child position
                GameObject child = new GameObject($"P{i + 1}_Spawn");
                child.transform.SetParent(transform);

                // Copy world position and rotation from old position
                child.transform.position = oldArray[i].transform.position;
                // World position and rotation are copied after parenting, so each child lands
                // exactly where the old spawn point was, whatever this object's transform is.
                child.transform.rotation = oldArray[i].transform.rotation;

                // Add CCDS component
                child.AddComponent<CCDS_MissionObjectivePosition>();
            }
        }

        /// <summary>
        /// Unity calls Reset when the component is added or reset, so a new root position builds
        /// its grid straight away.
        /// </summary>
        private void Reset()
        {
            // Safety check: only create children on the root/parent spawn position
            if (transform.parent != null && transform.parent.TryGetComponent<CCDS_MissionObjectivePosition>(out _))
            {
                // Without this return, the CreateChildPositions call made for a child would only
                // log a warning.
                return; // This is a child, don't create more children
            }

            CreateChildPositions();
        }
    }
}
