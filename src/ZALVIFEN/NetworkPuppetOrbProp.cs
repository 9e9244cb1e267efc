/*
 * Gives a networked prop a client-only orb visual that trails a chosen center point. When the
 * client starts, one SpringFollow instance is created at scene root and initialized with that
 * point. It is destroyed again when the client stops. The inventory hooks hide and show the orb.
 * Each physics step also copies the prop mesh's visibility onto the orb, so the orb stays hidden
 * whenever the mesh is hidden.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public class NetworkPuppetOrbProp : NetworkPuppetProp
    {
        [Header("Orb Settings")]
        [SerializeField]
        private Transform orbCenter;

        [Header("Spring Follow Settings")]
        [SerializeField]
        private SpringFollow springFollowPrefab;
        /// <summary>
        /// The spawned instance. It stays null on the server, where no client start runs, and on
        /// clients where the prefab or center is unset.
        /// </summary>
        private SpringFollow followOrb;

        #region Unity Callbacks

        public override void OnStartClient()
        {
            base.OnStartClient();

            CreateOrbEffect();
        }

        public override void OnStopClient()
        {
            base.OnStopClient();

            DestroyOrbEffect();
        }

        private void FixedUpdate()
        {
            if( followOrb != null && puppetProp.meshRoot != null )
            {
                // The mesh's `activeInHierarchy` is compared with the orb's `activeSelf`, and the
                // orb is only changed when they differ.
                bool propMeshActive = puppetProp.meshRoot.gameObject.activeInHierarchy;
                if( propMeshActive != followOrb.gameObject.activeSelf )
                {
                    followOrb.gameObject.SetActive( propMeshActive );
                }
            }
        }
        #endregion

        #region Orb Effect

        private void CreateOrbEffect()
        {
            // The `followOrb == null` check means that a repeated client start does not create a
            // second orb.
            if( springFollowPrefab != null && orbCenter != null && followOrb == null )
            {
                // Created with no parent, so the prop's own transform does not move it.
                GameObject orb = Instantiate( springFollowPrefab.gameObject, orbCenter.position, Quaternion.identity, null );
                followOrb = orb.GetComponent<SpringFollow>();
                followOrb.Initialize( orbCenter );
            }
        }

        private void DestroyOrbEffect()
        {
            if( followOrb != null )
            {
                Destroy( followOrb.gameObject );
                followOrb = null;
            }
        }
        #endregion

        #region Inventory Handling
        protected override void OnEnteredInventory( PropStateData stateData )
        {
            base.OnEnteredInventory( stateData );

            // The orb is hidden right away instead of waiting for the next physics step's mesh
            // check.
            if( followOrb != null )
            {
                followOrb.gameObject.SetActive( false );
            }
        }

        protected override void OnExitedInventory( PropStateData stateData )
        {
            base.OnExitedInventory( stateData );

            if( followOrb != null )
            {
                followOrb.gameObject.SetActive( true );
            }
        }
        #endregion
    }
}
