/*
 * Tracks how much of an object a channeled stream has covered and turns that progress into tint,
 * liquid level, score and noise across a Mirror server and its clients. On the server, OnStreamHit
 * does one of two things: it marks cells of a grid laid over the combined collider bounds (a flat
 * 2D grid or the outer shell of a 3D grid), or, for fill-type targets, it raises a fill fraction
 * on a fixed tick. Both paths then go through UpdateDefaceProgress, which turns the state into a
 * 0..1 fraction, raises the static progress and completion events, awards score when the fraction
 * rises, and sends tint and liquid level to clients by RPC. While tilted past a minimum angle,
 * fill-type targets lose fill in Update, and particle RPCs start and stop as pouring begins and
 * ends. OnStartServer builds the grid before any hit is handled, and ResetProgress returns all of
 * it to zero.
 */
using System;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using Utilities;
using Debug = UnityEngine.Debug;

// ReSharper disable once CheckNamespace
namespace ZALVIFEN
{
    public class DefaceStreamTarget : StreamInteractable
    {
        [Header("Deface Settings")]
        [SerializeField] private ValuableObject valuable;
        /// <summary>
        /// Colliders whose combined bounds, taken in this transform's local space, define the grid;
        /// Awake and OnValidate fall back to every child collider when none are assigned.
        /// </summary>
        [SerializeField] private Collider[] targetColliders;
        [SerializeField] private int gridResolutionX = 5;
        [SerializeField] private int gridResolutionY = 5;
        [SerializeField] private int gridResolutionZ = 5;
        /// <summary>
        /// Selects the 3D grid, where only shell cells count toward progress, instead of a flat
        /// grid on the local XY plane.
        /// </summary>
        [SerializeField] private bool use3DGrid;
        /// <summary>
        /// Fraction of progress (0..1) at which completion fires; with the default 0.5 and a 5x5
        /// grid, 13 cells (0.52) complete it and 12 cells (0.48) do not.
        /// </summary>
        [SerializeField] private float defaceThreshold = 0.5f;
        /// <summary>
        /// World-space reach of one hit; it is rotated into local space before cells are tested
        /// against it.
        /// </summary>
        [SerializeField] private float hitRadius = 2f;
        [SerializeField] private bool isFillType;
        [Header("Fill Type Settings")]
        [SerializeField] private float fillProgressPerSecond = 1f;
        [SerializeField] private GameObject breakFilledVfx;
        
        [Header("Pour Out Effects")]
        [SerializeField] private ParticleSystem pourOutParticles;
        [SerializeField] private Transform pourOutPoint;
        [SerializeField] private bool enablePourOut = true;
        /// <summary>
        /// Tilt in degrees at which pouring reaches full intensity; with minPourTilt at 60 and this
        /// at 80, a 70 degree tilt pours at half intensity.
        /// </summary>
        [SerializeField] private float pourThreshold = 80f;
        [SerializeField] private float pourSpeed = 0.1f;
        /// <summary>
        /// Tilt from world up, in degrees, that must be exceeded before any fill pours out.
        /// </summary>
        [SerializeField] private float minPourTilt = 60f;
        
        public bool IsFillable => isFillType;
        public float FillProgress => fillProgress;
        public bool IsDefaceComplete => isDefaceComplete;

        [SerializeField] private Renderer targetMeshRenderer;
        [SerializeField] private Color targetTint = Color.yellow;
        [SerializeField] private Liquid liquidComponent;
        
        /// <summary>
        /// Whether the liquid object is shown; written by both the server fill path and the client
        /// RPC path.
        /// </summary>
        private bool liquidActivated;
        
        /// <summary>
        /// In grid mode this is the number of marked cells; in fill mode it is fillProgress times
        /// 100, rounded (0.37 becomes 37).
        /// </summary>
        [SyncVar]
        private int defacedCellCount;
        /// <summary>
        /// Fill fraction, clamped to 0..1 when it rises and floored at 0 when it pours out.
        /// </summary>
        [SyncVar]
        private float fillProgress;
        
        private bool[,] defaceGrid;
        private bool[,,] defaceGrid3D;
        /// <summary>
        /// Local-space minimum corner of the bounds in 3D mode; in 2D mode, the minimum X and Y
        /// with the bounds' centre Z, so the flat cells sit mid-depth.
        /// </summary>
        private Vector3 gridOrigin;
        private Vector2 gridSize;
        private Vector3 gridSize3D;
        /// <summary>
        /// Denominator for grid progress: all cells in 2D, only shell cells in 3D, and 1 in fill
        /// mode.
        /// </summary>
        private int totalGridCells;
        private bool isDefaceComplete;

        private MaterialPropertyBlock materialPropertyBlock;
        
        private static readonly int ColorProperty = Shader.PropertyToID("_Color");
        
        /// <summary>
        /// Set by fill hits and cleared by Update once no hit has refreshed lastHitTime for
        /// HIT_TIMEOUT seconds.
        /// </summary>
        private bool isBeingHit;
        private float lastHitTime;
        /// <summary>
        /// Seconds between fill increments; each increment adds tickRate times
        /// fillProgressPerSecond, so the defaults add 0.1 per tick and reach full after 10 ticks.
        /// </summary>
        private float tickRate = 0.1f;
        private float lastUpdateTime;
        private const float HIT_TIMEOUT = 0.2f;
        
        /// <summary>
        /// Server-side record of whether the start RPC has been sent, so each RPC goes out once per
        /// pour instead of every frame.
        /// </summary>
        private bool isPouringOutParticles;
        
        /// <summary>
        /// Last fraction seen by UpdateDefaceProgress; score events fire only when the new fraction
        /// is strictly greater than this.
        /// </summary>
        private float previousDefacePercentage;
        
        [Header("Noise")]
        [SerializeField] private bool spawnInterestEvent;
        [SerializeField]
        private InterestEventType eventType = InterestEventType.Vandalized;
        [SerializeField, Min(0f)]
        private float ttl = 0.1f;
        [SerializeField, Min(0f)]
        private float radius;
        
        [Header("Score")]
        [SerializeField] public float valuableScoreMultiplier = 0.2f;
        [SerializeField] public float scoreMultiplier = 1f;
        [SerializeField] public float addAlertLevelMeter = 0f;
        
        /// <summary>
        /// Server-only notification carrying the progress as a whole percent, floored (0.28 becomes
        /// 28).
        /// </summary>
        public static event Action<DefaceStreamTarget, int> OnServerDefaceProgress;
        public static event Action<DefaceStreamTarget> OnServerDefaceComplete;

        private void Awake()
        {
            if (targetColliders == null || targetColliders.Length == 0)
            {
                targetColliders = GetComponentsInChildren<Collider>();
            }
        }
        
        /// <summary>
        /// Only the server holds the grid, so it is built here and not on clients.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            InitializeDefaceGrid();
        }
        
        /// <summary>
        /// Client-side setup: the tint starts at white, the liquid starts empty and hidden, and the
        /// break effect is hooked to prop destruction.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();
            InitializeMaterialPropertyBlock();
            InitializeLiquidComponent();

            NetworkPhysicsPropDestroy propDestroy;
            if (TryGetComponent(out propDestroy))
                propDestroy.ClOnDestroyEvent += ClOnPropDestroyed;
        }
        
        /// <summary>
        /// Runs only on the server; it drops the being-hit flag after the timeout and applies
        /// pour-out while any fill remains.
        /// </summary>
        [ServerCallback]
        private void Update()
        {
            if (isFillType && isBeingHit && Time.time > lastHitTime + HIT_TIMEOUT)
            {
                isBeingHit = false;
            }
            
            if (isFillType && enablePourOut && fillProgress > 0f)
            {
                HandlePourOut();
            }
        }
        
        private void InitializeMaterialPropertyBlock()
        {
            if (targetMeshRenderer != null)
            {
                materialPropertyBlock = new MaterialPropertyBlock();
                targetMeshRenderer.GetPropertyBlock(materialPropertyBlock);
                UpdateTint(0f);
            }
        }
        
        private void InitializeLiquidComponent()
        {
            if (liquidComponent != null)
            {
                liquidComponent.SetFillAmount(0f);
                liquidComponent.gameObject.SetActive(false);
            }
        }
        
        /// <summary>
        /// Drains fill while the object is tilted beyond minPourTilt, scaling the rate by how far
        /// the tilt lies between minPourTilt and pourThreshold. Example: at 70 degrees with the
        /// defaults, intensity is 0.5, so 0.5 * 0.1 = 0.05 fill is lost per second. Completion is
        /// never undone here, and because the fraction only falls, no score event fires.
        /// </summary>
        [Server]
        private void HandlePourOut()
        {
            if (liquidComponent == null)
                return;

            float currentTilt = Vector3.Angle(transform.up, Vector3.up);
            
            if (currentTilt > minPourTilt)
            {
                float pourIntensity = Mathf.Clamp01((currentTilt - minPourTilt) / (pourThreshold - minPourTilt));
                float pourAmount = pourIntensity * pourSpeed * Time.deltaTime;
                
                fillProgress = Mathf.Max(0f, fillProgress - pourAmount);
                // Keeps the synced count in the same percent form that the fill hit path uses.
                defacedCellCount = Mathf.RoundToInt(fillProgress * 100f);
                
                UpdateDefaceProgress();
                
                if (!isPouringOutParticles && pourOutParticles != null)
                {
                    isPouringOutParticles = true;
                    RpcStartPourOutParticles();
                }

                // Stops particles in the same frame the fill runs dry, even though the object is
                // still tilted.
                if (fillProgress <= 0f && isPouringOutParticles)
                {
                    isPouringOutParticles = false;
                    RpcStopPourOutParticles();
                }
            }
            else
            {
                if (isPouringOutParticles && pourOutParticles != null)
                {
                    isPouringOutParticles = false;
                    RpcStopPourOutParticles();
                }
            }
        }
        
        /// <summary>
        /// Fill targets need no grid: they reset the fill state and use a total of 1. Otherwise the
        /// bounds of all target colliders in local space set the origin and size, and a fresh,
        /// all-false array is allocated. Returns early with an error when there are no colliders,
        /// which leaves the grid arrays null.
        /// </summary>
        private void InitializeDefaceGrid()
        {
            if (targetColliders == null || targetColliders.Length == 0)
            {
                Debug.LogError("DefaceStreamTarget: No colliders assigned!");
                return;
            }
            
            if (isFillType)
            {
                fillProgress = 0f;
                defacedCellCount = 0;
                totalGridCells = 1;
                isDefaceComplete = false;
                previousDefacePercentage = 0f;
                return;
            }
            
            Bounds combinedBounds = Utility.GetCombinedColliderBoundsTransform(targetColliders, transform);

            if (use3DGrid)
            {
                gridOrigin = combinedBounds.center - (combinedBounds.size * 0.5f);
                gridSize3D = combinedBounds.size;
                
                defaceGrid3D = new bool[gridResolutionX, gridResolutionY, gridResolutionZ];
                // The 3D array holds interior cells too, but only shell cells are marked or
                // counted.
                totalGridCells = CalculateOuterFaceCells();
            }
            else
            {
                gridOrigin = combinedBounds.center - new Vector3(combinedBounds.size.x * 0.5f, combinedBounds.size.y * 0.5f, 0);
                gridSize = new Vector2(combinedBounds.size.x, combinedBounds.size.y);
                
                defaceGrid = new bool[gridResolutionX, gridResolutionY];
                totalGridCells = gridResolutionX * gridResolutionY;
            }
            
            defacedCellCount = 0;
            isDefaceComplete = false;
            previousDefacePercentage = 0f;
        }
        
        /// <summary>
        /// Counts shell cells by adding two faces per axis pair, then correcting for overlaps. Each
        /// of the 12 edges lies in two faces, subtracting 4 per axis removes one copy of each, and
        /// the 8 corners are added back. Example: for 5x5x5, 150 - 60 + 8 = 98, which equals 125
        /// minus the 27 interior cells. Resolutions of 1 are not handled specially by this formula.
        /// </summary>
        private int CalculateOuterFaceCells()
        {
            int totalCells = 0;
            
            for (int x = 0; x < gridResolutionX; x++)
            {
                for (int y = 0; y < gridResolutionY; y++)
                {
                    totalCells += 2;
                }
            }
            
            for (int y = 0; y < gridResolutionY; y++)
            {
                for (int z = 0; z < gridResolutionZ; z++)
                {
                    totalCells += 2;
                }
            }
            
            for (int x = 0; x < gridResolutionX; x++)
            {
                for (int z = 0; z < gridResolutionZ; z++)
                {
                    totalCells += 2;
                }
            }
            
            int edgeCellsDoubleCounted = (gridResolutionX + gridResolutionY + gridResolutionZ) * 4;
            int cornerCellsTripleCounted = 8;
            
            return totalCells - edgeCellsDoubleCounted + cornerCellsTripleCounted;
        }

        /// <summary>
        /// Server entry point for each stream contact; it is ignored once completion has fired.
        /// </summary>
        [Server]
        public override void OnStreamHit(NetworkIdentity casterIdentity, RaycastHit hit, ChanneledStreamView streamVFX)
        {
            base.OnStreamHit(casterIdentity, hit, streamVFX);
            
            if (isDefaceComplete)
                return;
            
            if (isFillType)
            {
                HandleFillTypeHit();
                return;
            }
            
            MarkHitAreaAsDefaced(hit.point, hit.collider);
            UpdateDefaceProgress();
        }
        
        [Server]
        private void HandleFillTypeHit()
        {
            if (!isBeingHit)
            {
                isBeingHit = true;
                lastHitTime = Time.time;
            }

            // Hits that fall inside the current tick still refresh isBeingHit on their first
            // arrival but add no fill.
            if (Time.time - lastUpdateTime < tickRate)
                return;

            lastUpdateTime = Time.time;
            
            float fillAmount = tickRate * fillProgressPerSecond;
            
            fillProgress = fillProgress + fillAmount;
            fillProgress = Mathf.Clamp01(fillProgress);
            lastHitTime = Time.time;
            defacedCellCount = Mathf.RoundToInt(fillProgress * 100f);
            UpdateDefaceProgress();

            if (!liquidActivated)
            {
                if (fillProgress > 0f)
                {
                    liquidComponent.gameObject.SetActive(true);
                    liquidActivated = true;
                }
            }
        }
        
        /// <summary>
        /// Converts the hit to local space so it shares a frame with gridOrigin and the cell
        /// centres.
        /// </summary>
        [Server]
        private void MarkHitAreaAsDefaced(Vector3 hitPoint, Collider hitCollider)
        {
            Vector3 localPoint = transform.InverseTransformPoint(hitPoint);
            
            if (use3DGrid)
                MarkHitAreaAsDefaced3D(localPoint, hitCollider);
            else
                MarkHitAreaAsDefaced2D(localPoint, hitCollider);
        }
        
        [Server]
        private void MarkHitAreaAsDefaced2D(Vector3 localPoint, Collider hitCollider)
        {
            Vector2 gridPos = new Vector2(
                (localPoint.x - gridOrigin.x) / gridSize.x * gridResolutionX,
                (localPoint.y - gridOrigin.y) / gridSize.y * gridResolutionY
            );
            
            gridPos.x = Mathf.Clamp(gridPos.x, 0, gridResolutionX - 1);
            gridPos.y = Mathf.Clamp(gridPos.y, 0, gridResolutionY - 1);
            
            // transform.InverseTransformDirection only rotates, so this is hitRadius on each axis
            // rotated into local space, not rescaled; with no rotation the reach is exactly
            // hitRadius.
            var localSpaceRadius = transform.InverseTransformDirection(new Vector3(hitRadius, hitRadius, hitRadius));
            float maxScaleAxis = Mathf.Max(Mathf.Abs(localSpaceRadius.x), Mathf.Abs(localSpaceRadius.y));

            int newlyDefacedCells = 0;
            
            for (int x = 0; x < gridResolutionX; x++)
            {
                for (int y = 0; y < gridResolutionY; y++)
                {
                    if (defaceGrid[x, y])
                        continue;

                    Vector3 cellCenter = new Vector3(
                        gridOrigin.x + (x + 0.5f) * (gridSize.x / gridResolutionX),
                        gridOrigin.y + (y + 0.5f) * (gridSize.y / gridResolutionY),
                        gridOrigin.z
                    );
                    
                    var distance = Vector3.Distance(localPoint, cellCenter);

                    if (distance <= maxScaleAxis)
                    {
                        defaceGrid[x, y] = true;
                        newlyDefacedCells++;
                    }
                }
            }
            
            defacedCellCount = defacedCellCount + newlyDefacedCells;
        }
        
        [Server]
        private void MarkHitAreaAsDefaced3D(Vector3 localPoint, Collider hitCollider)
        {
            Vector3 gridPos = new Vector3(
                (localPoint.x - gridOrigin.x) / gridSize3D.x * gridResolutionX,
                (localPoint.y - gridOrigin.y) / gridSize3D.y * gridResolutionY,
                (localPoint.z - gridOrigin.z) / gridSize3D.z * gridResolutionZ
            );
            
            gridPos.x = Mathf.Clamp(gridPos.x, 0, gridResolutionX - 1);
            gridPos.y = Mathf.Clamp(gridPos.y, 0, gridResolutionY - 1);
            gridPos.z = Mathf.Clamp(gridPos.z, 0, gridResolutionZ - 1);
            
            var localSpaceRadius = transform.InverseTransformDirection(new Vector3(hitRadius, hitRadius, hitRadius));
            // The largest absolute component of the rotated radius vector is used as a single
            // spherical reach.
            float maxScaleAxis = Mathf.Max(Mathf.Abs(localSpaceRadius.x), Mathf.Abs(localSpaceRadius.y), Mathf.Abs(localSpaceRadius.z));
            
            int newlyDefacedCells = 0;
            
            for (int x = 0; x < gridResolutionX; x++)
            {
                for (int y = 0; y < gridResolutionY; y++)
                {
                    for (int z = 0; z < gridResolutionZ; z++)
                    {
                        if (!IsOuterFaceCell(x, y, z))
                            continue;
                        
                        if (defaceGrid3D[x, y, z])
                            continue;

                        Vector3 cellCenter = new Vector3(
                            gridOrigin.x + (x + 0.5f) * (gridSize3D.x / gridResolutionX),
                            gridOrigin.y + (y + 0.5f) * (gridSize3D.y / gridResolutionY),
                            gridOrigin.z + (z + 0.5f) * (gridSize3D.z / gridResolutionZ)
                        );
                        
                        var distance = Vector3.Distance(localPoint, cellCenter);

                        if (distance <= maxScaleAxis)
                        {
                            defaceGrid3D[x, y, z] = true;
                            newlyDefacedCells++;
                        }
                    }
                }
            }
            
            defacedCellCount = defacedCellCount + newlyDefacedCells;
        }

        /// <summary>
        /// True when any coordinate sits at the first or last index of its axis, meaning the cell
        /// lies on the grid's outer shell.
        /// </summary>
        private bool IsOuterFaceCell(int x, int y, int z)
        {
            return x == 0 || x == gridResolutionX - 1 ||
                   y == 0 || y == gridResolutionY - 1 ||
                   z == 0 || z == gridResolutionZ - 1;
        }
        
        /// <summary>
        /// Membership test against the configured target colliders by reference; an empty or null
        /// array matches nothing.
        /// </summary>
        public bool IsTargetCollider(Collider collider)
        {
            if (targetColliders == null || targetColliders.Length == 0)
                return false;
            
            foreach (var col in targetColliders)
            {
                if (col == collider)
                    return true;
            }
            
            return false;
        }
        
        [Server]
        private void UpdateDefaceProgress()
        {
            float defacePercentage;
            
            if (isFillType)
            {
                defacePercentage = fillProgress;
            }
            else
            {
                defacePercentage = (float)defacedCellCount / totalGridCells;
            }
            
            int defacePercentageInt = Mathf.FloorToInt(defacePercentage * 100f);
            
            OnServerDefaceProgress?.Invoke(this, defacePercentageInt);
            
            UpdateTintRpc(defacePercentage);
            UpdateLiquidFillRpc(defacePercentage);
            // This runs before the completion check, so the hit that crosses the threshold still
            // earns its score.
            if (defacePercentage > previousDefacePercentage && !isDefaceComplete)
            {
                TriggerDefaceEvents();
            }
            previousDefacePercentage = defacePercentage;
            
            if (defacePercentage >= defaceThreshold && !isDefaceComplete)
            {
                isDefaceComplete = true;
                OnServerDefaceComplete?.Invoke(this);
                
                Debug.Log($"DefaceStreamTarget: Deface complete! {(isFillType ? $"{fillProgress:P1}" : $"{defacedCellCount}/{totalGridCells} cells ({defacePercentage:P1})")}");
            }
        }
        
        [ClientRpc]
        private void UpdateTintRpc(float tintAmount)
        {
            UpdateTint(tintAmount);
        }

        [ClientRpc]
        private void UpdateLiquidFillRpc(float fillAmount)
        {
            if (liquidComponent == null)
                return;

            if (!liquidActivated && fillAmount > 0f)
            {
                liquidActivated = true;
                liquidComponent.gameObject.SetActive(true);
            }
            else if (liquidActivated && fillAmount <= 0f)
            {
                liquidActivated = false;
                liquidComponent.gameObject.SetActive(false);

                if (pourOutParticles != null && isPouringOutParticles)
                {
                    pourOutParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    isPouringOutParticles = false;
                }
            }

            liquidComponent.SetFillAmount(fillAmount);
        }

        [ClientRpc]
        private void RpcStartPourOutParticles()
        {
            if (pourOutParticles == null)
                return;

            if (pourOutPoint != null)
            {
                pourOutParticles.transform.position = pourOutPoint.position;
                pourOutParticles.transform.rotation = pourOutPoint.rotation;
            }
            else
            {
                Vector3 pourPosition = transform.position + transform.up * -0.5f;
                pourOutParticles.transform.position = pourPosition;
                pourOutParticles.transform.rotation = Quaternion.LookRotation(Vector3.down);
            }

            pourOutParticles.Play();
        }

        [ClientRpc]
        private void RpcStopPourOutParticles()
        {
            if (pourOutParticles != null)
                pourOutParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            isPouringOutParticles = false;
        }

        /// <summary>
        /// Blends the material colour from white toward targetTint by the fraction through a
        /// property block, so the shared material is left unchanged; 0.5 gives the midpoint colour.
        /// </summary>
        private void UpdateTint(float tintAmount)
        {
            if (targetMeshRenderer != null && materialPropertyBlock != null)
            {
                Color currentColor = Color.Lerp(Color.white, targetTint, tintAmount);
                materialPropertyBlock.SetColor(ColorProperty, currentColor);
                targetMeshRenderer.SetPropertyBlock(materialPropertyBlock);
            }
        }
        
        [Server]
        private void TriggerDefaceEvents()
        {
            if (spawnInterestEvent)
                GameManager.Instance.CreateInterestEvent(transform.position, radius, eventType, valuable.RecentInteractorNetId, ttl);
            
            if (GameManager.Instance.RoundPlaying)
            {
                int score = Mathf.CeilToInt(valuableScoreMultiplier * scoreMultiplier * valuable.Value);

                if (score != 0)
                {
                    GameManager.Instance.ModifyRoundScore(score);
                    
                    if (addAlertLevelMeter != 0)
                        GameManager.Instance.ModifyChaosAlertMeter(addAlertLevelMeter);
                    
                    RpcOnDefaceEventTriggered();
                }
            }
        }

        [ClientRpc]
        private void RpcOnDefaceEventTriggered()
        {
            ClientOnDefaceEventTriggered();
        }

        private void ClientOnDefaceEventTriggered()
        {
            // Computed on the client from the same fields and valuable value that the server used.
            int score = Mathf.CeilToInt(valuableScoreMultiplier * scoreMultiplier * valuable.Value);
            
            GameManager.Instance.OnScoreEvent(transform.position, score);
        }
        
        [Server]
        public void ResetProgress()
        {
            if (isFillType)
            {
                fillProgress = 0f;
                isBeingHit = false;
                liquidActivated = false;
                if (liquidComponent != null)
                {
                    liquidComponent.gameObject.SetActive(false);
                }
            }
            else if (use3DGrid)
            {
                if (defaceGrid3D != null)
                {
                    for (int x = 0; x < gridResolutionX; x++)
                    {
                        for (int y = 0; y < gridResolutionY; y++)
                        {
                            for (int z = 0; z < gridResolutionZ; z++)
                            {
                                defaceGrid3D[x, y, z] = false;
                            }
                        }
                    }
                }
            }
            else if (defaceGrid != null)
            {
                for (int x = 0; x < gridResolutionX; x++)
                {
                    for (int y = 0; y < gridResolutionY; y++)
                    {
                        defaceGrid[x, y] = false;
                    }
                }
            }
            
            defacedCellCount = 0;
            isDefaceComplete = false;
            previousDefacePercentage = 0f;
            
            OnServerDefaceProgress?.Invoke(this, 0);
            
            UpdateTintRpc(0f);
            UpdateLiquidFillRpc(0f);
            
            if (pourOutParticles != null)
            {
                pourOutParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                isPouringOutParticles = false;
                RpcStopPourOutParticles();
            }
        }
        
        /// <summary>
        /// Editor preview: fill targets draw a bounding sphere and, while playing and tilted, a
        /// pour ray. Grid targets draw their cells from bounds computed the same way as in
        /// InitializeDefaceGrid.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (targetColliders == null || targetColliders.Length == 0)
                return;
            
            Bounds combinedBounds = Utility.GetCombinedColliderBoundsTransform(targetColliders, transform);
            
            if (isFillType)
            {
                Gizmos.color = Color.cyan;
                Gizmos.DrawWireSphere(combinedBounds.center, combinedBounds.extents.magnitude * 1.1f);
                
                if (Application.isPlaying && enablePourOut && GetCurrentTiltAngle() > minPourTilt)
                {
                    Gizmos.color = Color.red;
                    Vector3 pourDirection = Vector3.down;
                    Gizmos.DrawRay(combinedBounds.center, pourDirection * 2f);
                    
                    Gizmos.color = Color.yellow;
                    Gizmos.DrawWireSphere(combinedBounds.center + Vector3.up * 2f, 0.5f);
                }
            }
            else
            {
                if (use3DGrid)
                {
                    Vector3 origin = combinedBounds.center - (combinedBounds.size * 0.5f);
                    DrawGridPreview3D(origin, combinedBounds.size);
                }
                else
                {
                    Vector3 origin = combinedBounds.center - new Vector3(combinedBounds.size.x * 0.5f, combinedBounds.size.y * 0.5f, 0);
                    DrawGridPreview2D(origin, combinedBounds.size);
                }
            }
        }
        
        /// <summary>
        /// Draws each 2D cell as a box shrunk to 90% so neighbours stay apart, filled green once
        /// marked while playing. Each cell gets its own TRS matrix, so boxes draw at the local
        /// origin, and the previous Gizmos.matrix is restored afterwards.
        /// </summary>
        private void DrawGridPreview2D(Vector3 gridOrigin, Vector3 boundsSize)
        {
            Vector2 cellSize = new Vector2(boundsSize.x / gridResolutionX, boundsSize.y / gridResolutionY);
            
            Matrix4x4 originalMatrix = Gizmos.matrix;
            
            Gizmos.color = new Color(0.5f, 0.5f, 0.3f);
            
            for (int x = 0; x < gridResolutionX; x++)
            {
                for (int y = 0; y < gridResolutionY; y++)
                {
                    Vector3 localCellCenter = new Vector3(
                        gridOrigin.x + (x + 0.5f) * cellSize.x,
                        gridOrigin.y + (y + 0.5f) * cellSize.y,
                        gridOrigin.z
                    );
                    
                    Vector3 worldCellCenter = transform.TransformPoint(localCellCenter);
                    
                    // The box depth spans the full bounds Z even though the flat cells sit at a
                    // single depth.
                    Vector3 cellScale = new Vector3(cellSize.x, cellSize.y, boundsSize.z) * 0.9f;
                    
                    Gizmos.matrix = Matrix4x4.TRS(
                        worldCellCenter,
                        transform.rotation,
                        transform.lossyScale
                    );
                    
                    if (Application.isPlaying)
                    {
                        if (defaceGrid != null && defaceGrid[x, y])
                        {
                            Gizmos.color = Color.green;
                            Gizmos.DrawCube(Vector3.zero, cellScale);
                        }
                        else
                        {
                            Gizmos.DrawWireCube(Vector3.zero, cellScale);
                        }
                    }
                    else
                    {
                        Gizmos.DrawWireCube(Vector3.zero, cellScale);
                    }
                }
            }
            
            Gizmos.matrix = originalMatrix;
        }
        
        /// <summary>
        /// Same drawing as the 2D preview, limited to shell cells so it matches what the 3D grid
        /// can mark.
        /// </summary>
        private void DrawGridPreview3D(Vector3 gridOrigin, Vector3 boundsSize)
        {
            Vector3 cellSize = new Vector3(
                boundsSize.x / gridResolutionX,
                boundsSize.y / gridResolutionY,
                boundsSize.z / gridResolutionZ
            );
            
            Matrix4x4 originalMatrix = Gizmos.matrix;
            
            Gizmos.color = new Color(0.5f, 0.5f, 0.3f);
            
            for (int x = 0; x < gridResolutionX; x++)
            {
                for (int y = 0; y < gridResolutionY; y++)
                {
                    for (int z = 0; z < gridResolutionZ; z++)
                    {
                        if (!IsOuterFaceCell(x, y, z))
                            continue;
                        
                        Vector3 localCellCenter = new Vector3(
                            gridOrigin.x + (x + 0.5f) * cellSize.x,
                            gridOrigin.y + (y + 0.5f) * cellSize.y,
                            gridOrigin.z + (z + 0.5f) * cellSize.z
                        );
                        
                        Vector3 worldCellCenter = transform.TransformPoint(localCellCenter);
                        
                        Vector3 cellScale = cellSize * 0.9f;
                        
                        Gizmos.matrix = Matrix4x4.TRS(
                            worldCellCenter,
                            transform.rotation,
                            transform.lossyScale
                        );
                        
                        if (Application.isPlaying)
                        {
                            if (defaceGrid3D != null && defaceGrid3D[x, y, z])
                            {
                                Gizmos.color = Color.green;
                                Gizmos.DrawCube(Vector3.zero, cellScale);
                            }
                            else
                            {
                                Gizmos.DrawWireCube(Vector3.zero, cellScale);
                            }
                        }
                        else
                        {
                            Gizmos.DrawWireCube(Vector3.zero, cellScale);
                        }
                    }
                }
            }
            
            Gizmos.matrix = originalMatrix;
        }

        /// <summary>
        /// In the editor only, this fills in child colliders and rebuilds the grid so totals and
        /// gizmos follow inspector changes.
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();
            
            if (!Application.isPlaying)
            {
                if (targetColliders == null || targetColliders.Length == 0)
                {
                    targetColliders = GetComponentsInChildren<Collider>();
                }
                
                if (targetColliders.Length > 0)
                {
                    InitializeDefaceGrid();
                }
            }
        }
        
        /// <summary>
        /// Angle in degrees between the object's up axis and world up; 0 is upright and 180 is
        /// upside down.
        /// </summary>
        public float GetCurrentTiltAngle()
        {
            Vector3 upVector = transform.up;
            Vector3 worldUp = Vector3.up;
            
            float angle = Vector3.Angle(upVector, worldUp);
            
            return angle;
        }
        
        /// <summary>
        /// Same test that Update uses before pouring, available to other code without side effects.
        /// </summary>
        public bool IsPouringOut()
        {
            if (!isFillType || !enablePourOut || fillProgress <= 0f)
                return false;
            
            float currentTilt = GetCurrentTiltAngle();
            return currentTilt > minPourTilt;
        }
        
        /// <summary>
        /// Same intensity formula as HandlePourOut, returning 0 when nothing is pouring.
        /// </summary>
        public float GetPourOutIntensity()
        {
            if (!IsPouringOut())
                return 0f;
            
            float currentTilt = GetCurrentTiltAngle();
            return Mathf.Clamp01((currentTilt - minPourTilt) / (pourThreshold - minPourTilt));
        }
        
        private void OnDestroy()
        {
            if (materialPropertyBlock != null)
            {
                materialPropertyBlock.Clear();
            }
        }

        /// <summary>
        /// Client-side break effect, spawned only for fill targets that are at least half full when
        /// the prop is destroyed.
        /// </summary>
        private void ClOnPropDestroyed(NetworkPhysicsPropDestroy propDestroy)
        {
            if (isFillType && fillProgress >= 0.5f && breakFilledVfx != null)
                VfxManager.Instance.SpawnVfx(breakFilledVfx, transform.position, Quaternion.identity, null);
        }
    }
}
