/*
 * Runs a networked book with Mirror: a player interacts, the request goes to the server as a
 * command, and the server sends a ClientRpc that opens, closes, turns or sets the page on every
 * client. The server owns the list of unlocked page ids (UnlockedPages) and saves it per asset id
 * through SaveManager, restoring it when the server starts. Each client spawns page prefabs under
 * four parent transforms and renders them into four canvas textures, timing the flip animation
 * with coroutines. Only the client whose player is reading takes page input, shows the book UI and
 * plays the looping sound.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZALVIFEN
{
    public class BookController : NetworkBehaviour
    {
        /// <summary>
        /// Raised on each client after ClSetPage, RpcNextPage or RpcPrevPage changes the current
        /// page. It fires before the flip coroutine has swapped the page content.
        /// </summary>
        public System.Action OnPageChanged;

        /// <summary>
        /// Authored page data in book order. Initialize wraps each entry in a BookPageRuntime whose
        /// Id is its index here.
        /// </summary>
        [SerializeField]
        private List<BookPageData> _pageData;

        /// <summary>
        /// Page ids, meaning indices into _allPages, in reading order. ResetBook fills it in
        /// ascending id order and restore sorts it, but ServerOnPageUnlocked appends to the end. So
        /// unlocking id 1 into [0, 3] gives [0, 3, 1] until the next restore.
        /// </summary>
        [SerializeField]
        protected readonly SyncList<int> UnlockedPages = new SyncList<int>();

        [Header("References")]
        [SerializeField]
        protected Animator _anim;

        [SerializeField]
        protected Interactable _interactable;

        [SerializeField]
        protected PawnEmoteInteractTrigger _pawnEmoteInteractTrigger;

        [SerializeField]
        protected RenderCanvasToTexture _renderToCanvasLeft;

        [SerializeField]
        protected RenderCanvasToTexture _renderToCanvasRight;

        [SerializeField]
        protected RenderCanvasToTexture _renderToCanvasLeftBack;

        [SerializeField]
        protected RenderCanvasToTexture _renderToCanvasRightBack;

        [Space(20f)]
        [SerializeField]
        protected Transform _leftPageParent;

        [SerializeField]
        protected Transform _rightPageParent;

        [SerializeField]
        protected Transform _leftBackPageParent;

        [SerializeField]
        protected Transform _rightBackPageParent;

        /// <summary>
        /// When true, RpcCloseBook leaves _isOpen set and skips the close animation. RpcOpenBook
        /// then lets a later interaction take over the already open book.
        /// </summary>
        [Header("Behavior")]
        [Tooltip("If true, book stays open when player stops interacting.")]
        [SerializeField]
        protected bool stayOpenOnExit = false;

        [Header("Sfx")]
        [SerializeField]
        protected EventReference _openSfxEvent;

        [SerializeField]
        protected EventReference _closeSfxEvent;

        [SerializeField]
        protected EventReference _openedLoopSfxEvent;

        [SerializeField]
        protected EventReference _pageTurnSfxEvent;

        /// <summary>
        /// The flip coroutines wait this long after their two 0.1 s steps, so _pageTurning blocks
        /// further turns for about 0.8 s.
        /// </summary>
        private const float PAGE_TURN_DURATION = 0.6f;
        protected List<BookPageRuntime> _allPages;
        protected NetworkIdentity _currentIdentity;
        /// <summary>
        /// The instance currently spawned in each page slot. The Spawn methods destroy the old one
        /// before replacing it.
        /// </summary>
        protected GameObject currentLeftPageObj,
            currentLeftBackPageObj,
            currentRightPageObj,
            currentRightBackPageObj;

        /// <summary>
        /// Position within UnlockedPages, not a page id. ClSetPage sets it to -1 when the shown
        /// page is not unlocked, and the turn methods recover from that using _currentPage.Id.
        /// </summary>
        [SyncVar]
        private int _currentPageIndex = 0;

        /// <summary>
        /// When the server changes this, the hook OnIsOpenChanged fires the Open/Close triggers on
        /// clients. The RPCs also assign it directly on each peer.
        /// </summary>
        [SyncVar(hook = nameof(OnIsOpenChanged))]
        private bool _isOpen;

        private BookPageRuntime _currentPage;

        private EventInstance _openedLoopInstance;
        /// <summary>
        /// Local lock, set for the whole flip coroutine. Turn RPCs that arrive during a flip are
        /// dropped rather than queued.
        /// </summary>
        private bool _pageTurning = false;

        private const string SAVE_KEY_GRIMOIRE_PREFIX = "GAME.GRIMOIRE.";

        /// <summary>
        /// Builds _allPages before OnStartServer and OnStartClient, which index into it.
        /// </summary>
        protected virtual void Awake()
        {
            Initialize();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Reset must come before restore, because ResetBook clears UnlockedPages and would
            // wipe the restored ids.
            ResetBook();
            TryRestoreUnlockedPages();
            // Removed again in OnStopServer so a stopped server stops receiving disconnect events.
            GameManager.OnPlayerDisconnected += HandlePlayerDisconnected;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            GameManager.OnPlayerDisconnected -= HandlePlayerDisconnected;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Only the interacting player's own client sends the open command, so one interaction
            // produces one CmdOpenBook.
            _interactable.ClOnInteractAction += (_, identity) =>
            {
                if (!identity.isLocalPlayer)
                {
                    return;
                }

                CmdOpenBook(identity);
            };

            // A late-joining client shows the page that is already open. ClSetPage needs a page
            // id, so the unlocked position is mapped through UnlockedPages.
            if (_isOpen && _currentPageIndex >= 0 && _currentPageIndex < UnlockedPages.Count)
            {
                ClSetPage(UnlockedPages[_currentPageIndex]);
            }

            // Waits for the end of the frame so the pages spawned above exist before all four
            // canvases are drawn into their textures.
            StartCoroutine(RenderPagesAtEndOfFrame());

            IEnumerator RenderPagesAtEndOfFrame()
            {
                yield return new WaitForEndOfFrame();
                _renderToCanvasRight.RenderToRenderTexture();
                _renderToCanvasRightBack.RenderToRenderTexture();
                _renderToCanvasLeft.RenderToRenderTexture();
                _renderToCanvasLeftBack.RenderToRenderTexture();
            }
        }

        /// <summary>
        /// Rebuilds runtime pages from _pageData. Each id equals its list position, which is what
        /// UnlockedPages, ClSetPage and the save data store.
        /// </summary>
        protected void Initialize()
        {
            _allPages = new List<BookPageRuntime>();
            _currentIdentity = null;
            _isOpen = false;

            foreach (
                BookPageRuntime page in _pageData.Select(data => new BookPageRuntime(data))
            )
            {
                _allPages.Add(page);

                // Each page's ID is its position in this list
                page.Id = _allPages.IndexOf(page);
            }
        }

        /// <summary>
        /// Unsubscribes from the input actions so they stop calling into this destroyed book.
        /// </summary>
        private void OnDestroy()
        {
            RemoveInputListeners();

            // Clean up looping SFX if the book was destroyed while open.
            if (_openedLoopInstance.isValid())
            {
                _openedLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
                _openedLoopInstance.release();
            }
        }

        /// <summary>
        /// Server handler: closes the book when the disconnected connection is the one belonging to
        /// the current reader. It does nothing when no reader is recorded on this peer.
        /// </summary>
        private void HandlePlayerDisconnected(int playerId)
        {
            if (_currentIdentity == null || _currentIdentity.connectionToClient == null)
            {
                return;
            }

            if (playerId == _currentIdentity.connectionToClient.connectionId)
            {
                CmdCloseBook();
            }
        }

        /// <summary>
        /// Returns true for any position other than 0, including -1.
        /// </summary>
        public bool CanTurnPagePrev
        {
            get { return _currentPageIndex != 0; }
        }

        /// <summary>
        /// For example, with 3 unlocked pages, position 2 gives false and positions 0, 1 or -1 give
        /// true. An empty list always gives false.
        /// </summary>
        public bool CanTurnPageNext
        {
            get { return _currentPageIndex != UnlockedPages.Count - 1 && UnlockedPages.Count > 0; }
        }

        [ClientRpc]
        public void RpcResetBook()
        {
            ResetBook();
        }

        /// <summary>
        /// The server rebuilds UnlockedPages from pages not marked Locked. Every peer then clears
        /// its open and turning flags and fires Close.
        /// </summary>
        private void ResetBook()
        {
            // Reset unlocked pages
            if (isServer)
            {
                UnlockedPages.Clear();
                foreach (
                    BookPageRuntime page in _allPages.Where(page => page.Locked == false)
                )
                {
                    UnlockedPages.Add(page.Id);
                }
            }

            // Reset animation
            _isOpen = false;
            _pageTurning = false;
            _anim.ResetTrigger("Open");
            _anim.SetTrigger("Close");
        }

        /// <summary>
        /// The base version opens on page id 0 through the server. Derived classes can override it
        /// to unlock pages first. Every client that runs RpcOpenBook sends this command.
        /// </summary>
        protected virtual void CheckForPageUnlock()
        {
            CmdSetPage(0);
        }

        [ClientRpc]
        private void RpcOpenBook(NetworkIdentity identity)
        {
            // While the book is open and stayOpenOnExit is off, a second interaction is ignored,
            // so the first reader keeps it.
            if (_isOpen && !stayOpenOnExit)
            {
                return;
            }

            _currentIdentity = identity;

            // Subscribed on every peer for each accepted open, and removed in RpcCloseBook.
            // Leaving the interaction area then sends a close request.
            _pawnEmoteInteractTrigger.OnPawnExit += CmdCloseBook;

            if (identity != null && identity.isLocalPlayer)
            {
                // Removing before adding keeps handlers from stacking when an open book is
                // reopened with stayOpenOnExit.
                RemoveInputListeners();
                AddInputListeners();
                UIManager.Instance.uiGame.uiBook.Show(this);

                // Looping SFX
                if (
                    !_openedLoopInstance.isValid()
                    && Service.Get<AudioManager>(out AudioManager audioManager)
                )
                {
                    _openedLoopInstance = audioManager.PlayLoopingEvent(
                        _openedLoopSfxEvent,
                        transform.position,
                        1f,
                        true
                    );
                }
            }

            // The unlock check, open animation and open sound run only on the closed-to-open
            // change. A takeover of an open book skips them.
            if (!_isOpen)
            {
                CheckForPageUnlock();
                _isOpen = true;

                _anim.ResetTrigger("Close");
                _anim.SetTrigger("Open");

                // Book open SFX
                if (Service.Get<AudioManager>(out AudioManager sfxManager))
                {
                    sfxManager.PlayEvent(_openSfxEvent, transform.position, 1f, true);
                }
            }
        }

        [ClientRpc]
        private void RpcCloseBook()
        {
            // When stayOpenOnExit is on, this goes on even though the book is open, so the reader
            // is still released.
            if (!_isOpen && !stayOpenOnExit)
            {
                return;
            }

            if (
                _currentIdentity != null
                && _currentIdentity.isLocalPlayer
            )
            {
                RemoveInputListeners();
                UIManager.Instance.uiGame.uiBook.Hide();

                if (_openedLoopInstance.isValid())
                {
                    _openedLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
                    _openedLoopInstance.release();
                }
            }

            // Always clear local reference when closing.
            _currentIdentity = null;

            _pawnEmoteInteractTrigger.OnPawnExit -= CmdCloseBook;

            // With stayOpenOnExit the book stays open and no close sound plays.
            if (!stayOpenOnExit)
            {
                _isOpen = false;
                _pageTurning = false;
                _anim.SetTrigger("Close");

                // Book close audio
                if (Service.Get<AudioManager>(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(_closeSfxEvent, transform.position, 1f, true);
                }
            }
        }

        /// <summary>
        /// Maps Fire and Previous to the previous page and Use and Next to the next page. Any move
        /// input closes the book.
        /// </summary>
        private void AddInputListeners()
        {
            if (InputManager.Instance == null)
            {
                return;
            }

            InputManager.Instance.FireAction.performed += OnPrevPageInput;
            InputManager.Instance.UseAction.performed += OnNextPageInput;

            InputManager.Instance.PreviousAction.performed += OnPrevPageInput;
            InputManager.Instance.NextAction.performed += OnNextPageInput;

            InputManager.Instance.MoveAction.performed += OnMoveInput;
        }

        private void RemoveInputListeners()
        {
            if (InputManager.Instance == null)
            {
                return;
            }

            InputManager.Instance.FireAction.performed -= OnPrevPageInput;
            InputManager.Instance.UseAction.performed -= OnNextPageInput;

            InputManager.Instance.PreviousAction.performed -= OnPrevPageInput;
            InputManager.Instance.NextAction.performed -= OnNextPageInput;

            InputManager.Instance.MoveAction.performed -= OnMoveInput;
        }

        /// <summary>
        /// `this == null` uses Unity's overloaded equality, so a handler that fires on a destroyed
        /// book exits here.
        /// </summary>
        private void OnNextPageInput(InputAction.CallbackContext ctx)
        {
            if (this == null)
            {
                return;
            }

            if (_currentIdentity == null || !_currentIdentity.isLocalPlayer)
            {
                return;
            }

            // Deferring to the end of the frame lets the move check see movement pressed in the
            // same frame. A page turn is dropped while moving, because OnMoveInput closes the book
            // instead.
            StartCoroutine(WaitForInputFrame());

            IEnumerator WaitForInputFrame()
            {
                yield return new WaitForEndOfFrame();
                if (InputManager.Instance.MoveAction.IsPressed())
                {
                    yield break;
                }
                CmdNextPage();
            }
        }

        private void OnPrevPageInput(InputAction.CallbackContext ctx)
        {
            if (this == null)
            {
                return;
            }

            if (_currentIdentity == null || !_currentIdentity.isLocalPlayer)
            {
                return;
            }

            StartCoroutine(WaitForInputFrame());

            IEnumerator WaitForInputFrame()
            {
                yield return new WaitForEndOfFrame();
                if (InputManager.Instance.MoveAction.IsPressed())
                {
                    yield break;
                }
                CmdPrevPage();
            }
        }

        private void OnMoveInput(InputAction.CallbackContext ctx)
        {
            Vector2 moveInput = ctx.ReadValue<Vector2>();

            // sqrMagnitude above 0.01 means a stick deflection above 0.1. For example, (0.05,
            // 0.05) gives 0.005 and is ignored, while (0.1, 0.05) gives 0.0125 and closes the
            // book.
            if (
                moveInput.sqrMagnitude > 0.01f
                && _currentIdentity != null
                && _currentIdentity.isLocalPlayer
            )
            {
                CmdCloseBook();
            }
        }

        [ClientRpc]
        private void RpcNextPage()
        {
            if (!_isOpen)
            {
                return;
            }

            if (UnlockedPages == null)
            {
                return;
            }

            if (_allPages == null || _allPages.Count == 0)
            {
                return;
            }

            if (_pageTurning)
            {
                return;
            }

            // A valid start is 0 to Count-2. Outside that range with no current page, there is
            // nothing to turn from.
            if ((_currentPageIndex < 0 || _currentPageIndex >= UnlockedPages.Count - 1) && _currentPage == null)
            {
                return;
            }

            // Recovers the position from the shown page's id. For example, with UnlockedPages [0,
            // 2, 5] and page 2 shown, IndexOf gives 1 and the turn proceeds. Page 5 or an unlisted
            // page stops here.
            if ((_currentPageIndex < 0 || _currentPageIndex >= UnlockedPages.Count - 1) && _currentPage != null)
            {
                _currentPageIndex = UnlockedPages.IndexOf(_currentPage.Id);
                if (_currentPageIndex < 0 || _currentPageIndex >= UnlockedPages.Count - 1)
                {
                    return;
                }
            }

            // Maps position to page id. For example, with [0, 2, 5] at position 1, the old page is
            // _allPages[2], and after the increment the new page is _allPages[5].
            int oldIndex = UnlockedPages[_currentPageIndex];

            BookPageRuntime prevPage = _allPages[oldIndex];

            _currentPageIndex++;

            int newIndex = UnlockedPages[_currentPageIndex];

            _currentPage = _allPages[newIndex];

            // Page flip audio
            if (Service.Get<AudioManager>(out AudioManager audioManager))
            {
                audioManager.PlayEvent(_pageTurnSfxEvent, transform.position, 1f, true);
            }

            OnPageChanged?.Invoke();
            StartCoroutine(TurnPageRight());

            // Draws the old spread and then starts the right-to-left flip. The left-back face
            // shows the old left page, the left face shows the new left page, and 0.1 s later the
            // right face shows the new right page.
            IEnumerator TurnPageRight()
            {
                _pageTurning = true;

                SpawnLeftPage(prevPage.PageData.LeftPagePrefab);

                SpawnRightPage(prevPage.PageData.RightPagePrefab);

                _renderToCanvasRight.RenderToRenderTexture();
                _renderToCanvasRightBack.RenderToRenderTexture();

                _renderToCanvasLeft.RenderToRenderTexture();
                _renderToCanvasLeftBack.RenderToRenderTexture();

                yield return new WaitForSeconds(0.1f);

                _anim.Play("Book_Turn-R_L");

                SpawnLeftBackPage(prevPage.PageData.LeftPagePrefab);

                _renderToCanvasLeftBack.RenderToRenderTexture();

                SpawnLeftPage(_currentPage.PageData.LeftPagePrefab);

                SpawnRightPage(prevPage.PageData.RightPagePrefab);

                _renderToCanvasLeft.RenderToRenderTexture();

                yield return new WaitForSeconds(0.1f);

                SpawnRightPage(_currentPage.PageData.RightPagePrefab);

                _renderToCanvasRight.RenderToRenderTexture();

                // Keeps _pageTurning set until the flip animation has played.
                yield return new WaitForSeconds(PAGE_TURN_DURATION);

                _pageTurning = false;
            }
        }

        [ClientRpc]
        private void RpcPrevPage()
        {
            if (!_isOpen)
            {
                return;
            }

            if (UnlockedPages == null)
            {
                return;
            }

            if (_allPages == null || _allPages.Count == 0)
            {
                return;
            }

            if (_pageTurning)
            {
                return;
            }

            // Recovery runs only when the position is at or below 0 and a page is shown. The
            // position is re-derived from that page's id, and the turn stops if the page is first
            // or not unlocked.
            if (_currentPageIndex <= 0 && _currentPage != null)
            {
                _currentPageIndex = UnlockedPages.IndexOf(_currentPage.Id);
                if (_currentPageIndex <= 0)
                {
                    return;
                }
            }

            // For example, with [0, 2, 5] at position 2, the old page is _allPages[5], and after
            // the decrement the new page is _allPages[2].
            int oldIndex = UnlockedPages[_currentPageIndex];

            BookPageRuntime prevPage = _allPages[oldIndex];

            _currentPageIndex--;

            int newIndex = UnlockedPages[_currentPageIndex];

            _currentPage = _allPages[newIndex];

            if (Service.Get<AudioManager>(out AudioManager audioManager))
            {
                audioManager.PlayEvent(_pageTurnSfxEvent, transform.position, 1f, true);
            }

            OnPageChanged?.Invoke();
            StartCoroutine(TurnPageLeft());

            IEnumerator TurnPageLeft()
            {
                _pageTurning = true;

                SpawnLeftPage(prevPage.PageData.LeftPagePrefab);

                SpawnRightPage(prevPage.PageData.RightPagePrefab);

                _renderToCanvasRight.RenderToRenderTexture();
                _renderToCanvasRightBack.RenderToRenderTexture();

                _renderToCanvasLeft.RenderToRenderTexture();
                _renderToCanvasLeftBack.RenderToRenderTexture();

                yield return new WaitForSeconds(0.1f);

                // Mirror of TurnPageRight. The old right page goes on the right-back face, the new
                // right page goes up first, and 0.1 s later the new left page.
                _anim.Play("Book_Turn-L_R");

                SpawnRightBackPage(prevPage.PageData.RightPagePrefab);

                _renderToCanvasRightBack.RenderToRenderTexture();

                SpawnLeftPage(prevPage.PageData.LeftPagePrefab);

                SpawnRightPage(_currentPage.PageData.RightPagePrefab);

                _renderToCanvasRight.RenderToRenderTexture();

                yield return new WaitForSeconds(0.1f);

                SpawnLeftPage(_currentPage.PageData.LeftPagePrefab);

                _renderToCanvasLeft.RenderToRenderTexture();

                yield return new WaitForSeconds(PAGE_TURN_DURATION);

                _pageTurning = false;
            }
        }

        [ClientRpc]
        private void RpcSetPage(int index)
        {
            ClSetPage(index);
        }

        /// <summary>
        /// Takes a page id, not an unlocked position. Out-of-range ids are ignored. The page is
        /// shown even when it is locked, in which case the position becomes -1.
        /// </summary>
        private void ClSetPage(int index)
        {
            if (_allPages.Count == 0)
            {
                return;
            }

            if (index < 0 || index >= _allPages.Count)
            {
                return;
            }

            BookPageRuntime page = _allPages[index];

            SpawnLeftPage(page.PageData.LeftPagePrefab);

            SpawnRightPage(page.PageData.RightPagePrefab);

            _renderToCanvasLeft.RenderToRenderTexture();
            _renderToCanvasRight.RenderToRenderTexture();

            _currentPage = page;

            _currentPageIndex = UnlockedPages.IndexOf(index);

            OnPageChanged?.Invoke();
        }

        /// <summary>
        /// Each Spawn method keeps one instance per slot. It destroys the previous object and
        /// instantiates the prefab under the slot's parent so that slot's canvas renders it.
        /// </summary>
        private void SpawnLeftPage(GameObject pageObj)
        {
            if (currentLeftPageObj != null)
            {
                Destroy(currentLeftPageObj);
            }

            currentLeftPageObj = Instantiate(pageObj, _leftPageParent);
        }

        private void SpawnLeftBackPage(GameObject pageObj)
        {
            if (currentLeftBackPageObj != null)
            {
                Destroy(currentLeftBackPageObj);
            }

            currentLeftBackPageObj = Instantiate(pageObj, _leftBackPageParent);
        }

        private void SpawnRightPage(GameObject pageObj)
        {
            if (currentRightPageObj != null)
            {
                Destroy(currentRightPageObj);
            }

            currentRightPageObj = Instantiate(pageObj, _rightPageParent);
        }

        private void SpawnRightBackPage(GameObject pageObj)
        {
            if (currentRightBackPageObj != null)
            {
                Destroy(currentRightBackPageObj);
            }

            currentRightBackPageObj = Instantiate(pageObj, _rightBackPageParent);
        }

        /// <summary>
        /// Server side. Takes an index into _allPages and returns early if that id is already
        /// unlocked. Otherwise it unlocks the runtime page and then records and saves it.
        /// </summary>
        [Command(requiresAuthority = false)]
        protected void CmdUnlockPage(int allPagesPageIndex)
        {
            BookPageRuntime page = _allPages[allPagesPageIndex];

            if (UnlockedPages.Contains(page.Id))
            {
                return;
            }

            page.UnlockPage();

            ServerOnPageUnlocked(page);
        }

        /// <summary>
        /// These commands accept calls from any client and only relay to the matching ClientRpc, so
        /// the guards run on each client.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdNextPage()
        {
            RpcNextPage();
        }

        [Command(requiresAuthority = false)]
        private void CmdPrevPage()
        {
            RpcPrevPage();
        }

        [Command(requiresAuthority = false)]
        protected void CmdSetPage(int index)
        {
            RpcSetPage(index);
        }

        [Command(requiresAuthority = false)]
        private void CmdOpenBook(NetworkIdentity identity)
        {
            RpcOpenBook(identity);
        }

        [Command(requiresAuthority = false)]
        private void CmdCloseBook()
        {
            RpcCloseBook();
        }

        /// <summary>
        /// Appends the id, keeping existing order, and saves after each new unlock. A duplicate
        /// leaves both the list and the save untouched.
        /// </summary>
        [Server]
        private void ServerOnPageUnlocked(BookPageRuntime page)
        {
            if (UnlockedPages.Contains(page.Id))
            {
                return;
            }

            UnlockedPages.Add(page.Id);

            // Persist unlocked pages for this instance whenever a page is unlocked.
            PersistUnlockedPages();
        }

        /// <summary>
        /// Runs on clients when the server's _isOpen value arrives. Only a real change fires a
        /// trigger, but the interactable is refreshed in every case.
        /// </summary>
        private void OnIsOpenChanged(bool oldValue, bool newValue)
        {
            if (newValue && !oldValue)
            {
                _anim.ResetTrigger("Close");
                _anim.SetTrigger("Open");
            }
            else if (!newValue && oldValue)
            {
                _anim.ResetTrigger("Open");
                _anim.SetTrigger("Close");
            }

            _interactable.RefreshLocalInteractable();
        }

        /// <summary>
        /// Saves the list of unlocked page IDs for this grimoire instance under a key derived from
        /// the NetworkIdentity.assetId.
        /// </summary>
        [Server]
        private void PersistUnlockedPages()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            if (!Service.Get<SaveManager>(out SaveManager saveManager))
            {
                return;
            }

            string key = GetInstanceSaveKey();
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // An empty list is saved as an empty string, which TryRestoreUnlockedPages treats as
            // nothing to restore.
            if (UnlockedPages == null || UnlockedPages.Count == 0)
            {
                saveManager.SetString(key, string.Empty);
                return;
            }

            // Stored as comma-separated ids, for example [0, 2, 5] becomes "0,2,5".
            string value = string.Join(",", UnlockedPages);
            saveManager.SetString(key, value);
        }

        /// <summary>
        /// Attempts to restore unlocked pages for this grimoire instance from the saved data.
        /// </summary>
        [Server]
        private void TryRestoreUnlockedPages()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            if (!Service.Get<SaveManager>(out SaveManager saveManager))
            {
                return;
            }

            string key = GetInstanceSaveKey();
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            if (!saveManager.TryGetString(key, out string saved) || string.IsNullOrEmpty(saved))
            {
                return;
            }

            string[] parts = saved.Split(
                new[] { ',' },
                System.StringSplitOptions.RemoveEmptyEntries
            );
            if (parts.Length == 0)
            {
                return;
            }

            // Merges the saved ids with those ResetBook produced, then sorts them and drops ids
            // outside _allPages. For example, with 6 pages, current [0, 1] and saved "1,4,,x,9",
            // the empty entry is removed, x fails to parse, 9 is out of range, and the result is
            // [0, 1, 4].
            HashSet<int> unique = new HashSet<int>(UnlockedPages);
            foreach (string part in parts)
            {
                if (int.TryParse(part, out int id))
                {
                    unique.Add(id);
                }
            }

            UnlockedPages.Clear();
            foreach (int id in unique.OrderBy(i => i))
            {
                if (id >= 0 && id < _allPages.Count)
                {
                    UnlockedPages.Add(id);
                }
            }
        }

        /// <summary>
        /// Returns the save key used to persist this grimoire instance's unlocked pages.
        /// Uses NetworkIdentity.assetId; returns null when there is no asset id.
        ///
        /// Format: GAME.GRIMOIRE.{assetId}
        /// </summary>
        private string GetInstanceSaveKey()
        {
            // The key depends only on assetId, so every book with the same asset id reads and
            // writes the same save entry. With no NetworkIdentity or an assetId of 0, nothing is
            // saved or restored.
            if (!TryGetComponent(out NetworkIdentity identity))
            {
                return null;
            }

            uint assetId = identity.assetId;
            if (assetId == 0)
            {
                return null;
            }

            string assetIdString = PropPersistence.AssetIdToString(assetId);

            return SAVE_KEY_GRIMOIRE_PREFIX + assetIdString;
        }
    }
}
