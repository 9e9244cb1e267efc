/*
 * Networked fire source whose lit state lives on the server and reaches clients through a SyncVar
 * hook that toggles lit and unlit objects, lit components and a looping sound. Trigger enter and
 * exit events build a table of nearby objects keyed by root, with a count of overlapping colliders
 * for each. While lit, FixedUpdate ignites each tracked ignitable and, on the server, aggroes
 * NPCs, credits valuables to an interactor and adds burning and burnt tags. SetIgnited is the
 * server-side entry point: a stream hit calls it to extinguish, an optional round-end handler
 * calls it to relight, and it sends an RPC that plays one-shot effects on clients.
 */
using System;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;
namespace ZALVIFEN
{
	public class Igniter : StreamInteractable, IIgnitable
	{
		/// <summary>
		/// Components looked up once, when a root first enters the trigger. count is how many of
		/// that root's colliders currently overlap, so a body with several colliders stays tracked
		/// until its last one leaves.
		/// </summary>
		private struct Tracked
		{
			public Collider collider;

			public Transform root;

			public IIgnitable ignitable;

			public NpcBehaviour npc;

			public ValuableObject valuable;

			public TaggableObject taggable;

			public int count;
		}

		[Header("References")]
		[SerializeField]
		private GameObject[] litObjects;

		[SerializeField]
		private GameObject[] unlitObjects;

		[SerializeField]
		private MonoBehaviour[] litComponents;

		[SerializeField]
		private bool reigniteOnRoundEnd;

		[Header("Settings")]
		[OverrideInstanceField]
		[SerializeField]
		[FormerlySerializedAs("isIgnited")]
		private bool startIgnited = true;

		[SerializeField]
		private bool isIgnitable = true;

		[SerializeField]
		[Min(0f)]
		private float igniteCooldown = 1f;

		[Header("SFX")]
		[SerializeField]
		private EventReference igniteEvent;

		[SerializeField]
		private EventReference extinguishEvent;

		[SerializeField]
		private EventReference ignitedLoopEvent;

		[Header("VFX")]
		[SerializeField]
		private GameObject igniteVfxPrefab;

		[SerializeField]
		private GameObject extinguishVfxPrefab;

		/// <summary>
		/// The initial true is replaced from startIgnited in Start on the server.
		/// </summary>
		[SyncVar(hook = "OnIsIgnitedChanged")]
		private bool isIgnited = true;

		private EventInstance loopEventInstance;

		/// <summary>
		/// Lets FixedUpdate skip its loop when the table was empty after the last pass;
		/// OnTriggerEnter clears it whenever it adds an entry.
		/// </summary>
		private bool noEntries;

		/// <summary>
		/// Only relighting waits for this time; extinguishing is not delayed.
		/// </summary>
		private float _nextIgniteCdTime;

		private Transform _selfRoot;

		private ValuableObject _selfValuable;

		private readonly Dictionary<Transform, Tracked> _tracked = new Dictionary<Transform, Tracked>(32);

		private readonly List<Transform> _toRemove = new List<Transform>(16);

		public bool IsIgnited => isIgnited;

		/// <summary>
		/// When set, NPC aggro and valuable credit go to this identity; when null, valuables take
		/// the recent interactor of this object's own valuable, if it has one.
		/// </summary>
		public NetworkIdentity CasterIdentity { get; set; }

		public event Action<Transform> OnIgnitedTarget;

		public event Action<bool> OnIgnitedChanged;

		private void Awake()
		{
			_selfRoot = base.transform.root;
			_selfValuable = _selfRoot.GetComponent<ValuableObject>();
			Collider[] componentsInChildren = GetComponentsInChildren<Collider>();
			foreach (Collider collider in componentsInChildren)
			{
				// Each child collider ignores every layer outside the entity and props mask, so
				// the triggers only report objects on those layers.
				collider.excludeLayers = ~TagLayerManager.DefaultEntityPropsMask;
			}
		}

		public override void OnStartClient()
		{
			base.OnStartClient();
			// Old and new values are equal here; the call only applies the current state's visuals
			// and loop sound.
			OnIsIgnitedChanged(isIgnited, isIgnited);
		}

		public override void OnStartServer()
		{
			base.OnStartServer();
			if (reigniteOnRoundEnd)
			{
				GameManager.OnRoundFinishedAction += OnRoundFinished;
			}
		}

		private void Start()
		{
			if (base.isServer)
			{
				isIgnited = startIgnited;
			}
		}

		public override void OnStopServer()
		{
			base.OnStopServer();
			if (reigniteOnRoundEnd)
			{
				GameManager.OnRoundFinishedAction -= OnRoundFinished;
			}
		}

		private void OnEnable()
		{
			_tracked.Clear();
		}

		private void OnDestroy()
		{
			if (loopEventInstance.isValid())
			{
				loopEventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
				loopEventInstance.release();
			}
		}

		private void OnRoundFinished()
		{
			if (base.isServer && reigniteOnRoundEnd)
			{
				SetIgnited(ignited: true);
			}
		}

		/// <summary>
		/// Returns true only when the state actually changes. Example: with a 1 s cooldown, a
		/// relight at t=10 followed by an extinguish at t=10.3 means any relight before t=11
		/// returns false.
		/// </summary>
		public bool SetIgnited(bool ignited)
		{
			if (!base.isServer)
			{
				return false;
			}
			if (!isIgnitable)
			{
				return false;
			}
			if (isIgnited == ignited)
			{
				return false;
			}
			if (ignited && Time.time < _nextIgniteCdTime)
			{
				return false;
			}
			isIgnited = ignited;
			if (ignited)
			{
				_nextIgniteCdTime = Time.time + igniteCooldown;
			}
			// The RPC picks ignite or extinguish effects from isIgnited, so the field is assigned
			// first.
			RpcOnSetIgnited();
			this.OnIgnitedChanged?.Invoke(ignited);
			return true;
		}

		public override void OnStreamHit(NetworkIdentity casterIdentity, RaycastHit hit, ChanneledStreamView streamVFX)
		{
			base.OnStreamHit(casterIdentity, hit, streamVFX);
			// Any stream hit puts the fire out, subject to SetIgnited's server, isIgnitable and
			// unchanged-state checks.
			SetIgnited(ignited: false);
		}

		private void OnTriggerEnter(Collider other)
		{
			if (other.CompareTag("IgnoreCollision"))
			{
				return;
			}
			// Keying by root makes all colliders of one object share one entry.
			Transform transform = other.transform.root;
			if (transform == _selfRoot)
			{
				return;
			}
			// A further collider of a tracked root only raises the count. Tracked is a struct, so
			// the changed copy must be written back.
			if (_tracked.TryGetValue(transform, out var existing))
			{
				existing.count++;
				_tracked[transform] = existing;
				return;
			}
			Tracked value = new Tracked
			{
				collider = other,
				root = transform,
				count = 1
			};
			// The root is searched first, then the entering collider's own transform.
			if (transform.TryGetComponent<IIgnitable>(out var ignitable) || other.transform.TryGetComponent<IIgnitable>(out ignitable))
			{
				value.ignitable = ignitable;
			}
			if (transform.TryGetComponent<NpcBehaviour>(out var npc))
			{
				value.npc = npc;
			}
			if (transform.TryGetComponent<TaggableObject>(out var taggable))
			{
				value.taggable = taggable;
			}
			if (transform.TryGetComponent<ValuableObject>(out var valuable))
			{
				value.valuable = valuable;
			}
			// A root with only a ValuableObject is not tracked, and any later collider of such a
			// root repeats these lookups.
			if (value.ignitable != null || value.npc != null || value.taggable != null)
			{
				_tracked.Add(transform, value);
				noEntries = false;
			}
		}

		private void OnTriggerExit(Collider other)
		{
			if (!other.CompareTag("IgnoreCollision"))
			{
				Transform key = other.transform.root;
				if (_tracked.TryGetValue(key, out var entry))
				{
					entry.count--;
					// At zero the root is dropped; otherwise the decremented copy is written back.
					if (entry.count > 0)
					{
						_tracked[key] = entry;
					}
					else
					{
						_tracked.Remove(key);
					}
				}
			}
		}

		private void FixedUpdate()
		{
			if (!isIgnited || noEntries)
			{
				return;
			}
			foreach (KeyValuePair<Transform, Tracked> item in _tracked)
			{
				Tracked value = item.Value;
				// Entries whose root or entering collider is gone or inactive are queued and
				// removed after the loop, because the dictionary cannot change while it is
				// enumerated.
				if (value.root == null || !value.root.gameObject.activeInHierarchy)
				{
					_toRemove.Add(item.Key);
					continue;
				}
				if (value.collider != null && !value.collider.gameObject.activeInHierarchy)
				{
					_toRemove.Add(item.Key);
					continue;
				}
				bool ignitedTarget = false;
				if (value.ignitable != null)
				{
					// This call runs on every instance, not only the server; when the target is
					// another Igniter, its own SetIgnited returns false off the server.
					value.ignitable.SetIgnited(ignited: true);
					ignitedTarget = true;
				}
				if (base.isServer)
				{
					if (value.npc != null)
					{
						value.npc.OnAggro(CasterIdentity);
					}
					if (value.valuable != null)
					{
						if (CasterIdentity != null)
						{
							value.valuable.SetRecentInteractor(CasterIdentity.netId);
						}
						else if (_selfValuable != null)
						{
							value.valuable.SetRecentInteractor(_selfValuable.RecentInteractorNetId);
						}
					}
					if (value.taggable != null)
					{
						// Newly adding the burning tag counts as igniting the target. The burnt
						// tag is added once and does not raise the event.
						if (!value.taggable.HasTag(TagReferences.BurningTag))
						{
							value.taggable.AddTag(TagReferences.BurningTag);
							ignitedTarget = true;
						}
						if (!value.taggable.HasTag(TagReferences.BurntTag))
						{
							value.taggable.AddTag(TagReferences.BurntTag);
						}
					}
				}
				if (ignitedTarget)
				{
					// Raised on every physics step for each target with an ignitable. A target
					// with only a taggable raises it just on the step its burning tag is first
					// added.
					this.OnIgnitedTarget?.Invoke(value.root);
				}
			}
			if (_toRemove.Count > 0)
			{
				for (int i = 0; i < _toRemove.Count; i++)
				{
					_tracked.Remove(_toRemove[i]);
				}
				_toRemove.Clear();
			}
			noEntries = _tracked.Count == 0;
		}

		[ClientRpc]
		private void RpcOnSetIgnited()
		{
			if (isIgnited)
			{
				if (Service.Get<AudioManager>(out var audioManager))
				{
					audioManager.PlayEvent(igniteEvent, base.transform.position);
				}
				if (igniteVfxPrefab != null)
				{
					VfxManager.Instance.SpawnVfx(igniteVfxPrefab, base.transform.position, base.transform.rotation, base.transform);
				}
			}
			else
			{
				if (Service.Get<AudioManager>(out var audioManager))
				{
					audioManager.PlayEvent(extinguishEvent, base.transform.position);
				}
				if (extinguishVfxPrefab != null)
				{
					VfxManager.Instance.SpawnVfx(extinguishVfxPrefab, base.transform.position, base.transform.rotation, base.transform);
				}
			}
		}

		private void OnIsIgnitedChanged(bool oldValue, bool newValue)
		{
			// Unity's null check, so a hook arriving after the object is destroyed does nothing.
			if (this == null)
			{
				return;
			}
			if (litObjects != null && litObjects.Length != 0)
			{
				for (int i = 0; i < litObjects.Length; i++)
				{
					GameObject litObject = litObjects[i];
					if (!(litObject == null))
					{
						litObject.SetActive(newValue);
					}
				}
			}
			if (unlitObjects != null && unlitObjects.Length != 0)
			{
				for (int j = 0; j < unlitObjects.Length; j++)
				{
					GameObject unlitObject = unlitObjects[j];
					if (!(unlitObject == null))
					{
						unlitObject.SetActive(!newValue);
					}
				}
			}
			if (litComponents != null && litComponents.Length != 0)
			{
				for (int k = 0; k < litComponents.Length; k++)
				{
					MonoBehaviour litComponent = litComponents[k];
					if (!(litComponent == null))
					{
						litComponent.enabled = newValue;
					}
				}
			}
			if (newValue)
			{
				// Any earlier loop instance fades out before the new one starts, so relighting
				// never stacks loops.
				if (loopEventInstance.isValid())
				{
					loopEventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				}
				if (Service.Get<AudioManager>(out var audioManager))
				{
					loopEventInstance = audioManager.PlayLoopingEvent(ignitedLoopEvent, base.transform.position, 1f, is3D: true, base.transform);
				}
			}
			else if (loopEventInstance.isValid())
			{
				loopEventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				loopEventInstance.release();
			}
		}
	}
}
