/*
 * Counts down a lit bomb on every peer and, on the server, replaces it with an explosion hitbox
 * when the timer reaches zero. InitializeBomb sets the duration, fills the timer and lights the
 * fuse. Update then decrements the synced timer each frame while the bomb is lit. Clients use the
 * same timer to drive a colour and scale flicker that speeds up near the end, and to shrink the
 * fuse. SetIgnited can unlight the bomb, which pauses the countdown, and the isLit hook starts or
 * stops the fuse particles and sound.
 */
using UnityEngine;
using Mirror;
using FMODUnity;
using FMOD.Studio;

namespace ZALVIFEN
{
	public class TimedBomb : NetworkBehaviour, IIgnitable
	{
		[Header("Settings")]
		[SerializeField] private NetworkIdentity explosionHitboxPrefab;
		[SerializeField] private bool autoStart;
		[SerializeField] private float defaultDuration = 5.0f;

		[Header("References")]
		[SerializeField] private Renderer bombRenderer;
		[SerializeField] private Transform rootTransform;
		[SerializeField] private ParticleSystem fuseEffect;
		[SerializeField] private Transform fuseTransform;

		[Header("Sfx")]
		[SerializeField] private EventReference fuseSoundEvent;

		[Header("Flicker")]
		[SerializeField] private float flickerScaleOffset = 0.1f;
		[Tooltip("The rate at which the bomb will flicker. 0 = no flicker.")]
		[SerializeField][Min(0)] private float flickerRate = 1.0f;
		[SerializeField][Min(0)] private float flickerFastTimeRemaining = 2.0f;
		[Tooltip("The rate at which the bomb will flicker. 0 = no flicker.")]
		[SerializeField][Min(0)] private float flickerFastRate = 0.5f;
		[SerializeField][Min(0)] private float flickerFasterTimeRemaining = 1.0f;
		[Tooltip("The rate at which the bomb will flicker. 0 = no flicker.")]
		[SerializeField][Min(0)] private float flickerFasterRate = 0.25f;
		[SerializeField] private Color bombFlickerColor;

		/// <summary>
		/// duration is kept so the fuse can be scaled by the fraction of time left.
		/// </summary>
		[SyncVar] private float duration;
		[SyncVar] private float explodeTimer;
		[SyncVar(hook = nameof(OnIsLitChanged))] private bool isLit;
		public float Networkduration { get => duration; set => duration = value; }
		public float NetworkexplodeTimer { get => explodeTimer; set => explodeTimer = value; }
		public bool NetworkisLit { get => isLit; set => isLit = value; }

		private NetworkIdentity _owner;
		private Color bombNormalColor;
		private bool initialized = false;
		private EventInstance fuseSoundInstance;

		/// <summary>
		/// Stores the starting material colour so the flicker can switch back to it.
		/// </summary>
		private void Awake()
		{
			bombNormalColor = bombRenderer.material.color;
		}

		public override void OnStartServer()
		{
			base.OnStartServer();

			// Skips the automatic start if InitializeBomb already ran.
			if (autoStart && !initialized)
			{
				InitializeBomb();
			}
		}

		public override void OnStopClient()
		{
			base.OnStopClient();

			// Stops the looping fuse sound with a fade and frees the instance when this client
			// stops.
			if (fuseSoundInstance.isValid())
			{
				fuseSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				fuseSoundInstance.release();
			}
		}

		[Server]
		public void InitializeBomb(float timerDuration = 0.0f, NetworkIdentity owner = null)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.TimedBomb::InitializeBomb(System.Single,Mirror.NetworkIdentity)' called when server was not active");
				return;
			}

			initialized = true;

			// A timer of 0 means use defaultDuration, so InitializeBomb() with no arguments burns
			// for 5 s by default.
			if (timerDuration == 0f)
			{
				timerDuration = defaultDuration;
			}

			Networkduration = timerDuration;
			// duration already holds the new value, so the timer starts full.
			NetworkexplodeTimer = duration;
			NetworkisLit = true;
			_owner = owner;
		}

		private void Update()
		{
			// An unlit bomb keeps its remaining time, so relighting it resumes the countdown.
			if (!isLit) return;

			NetworkexplodeTimer = explodeTimer - Time.deltaTime;

			// A bomb lit through SetIgnited without being initialized has a timer of 0 and
			// explodes on the server's next frame.
			if (isServer && explodeTimer <= 0.0f)
			{
				Explode();
			}

			if (isClient)
			{
				UpdateFlicker(explodeTimer);
				UpdateFuseProgress(explodeTimer);
			}
		}

		private void UpdateFlicker(float timer)
		{
			float currentFlickerRate;

			if (timer < flickerFasterTimeRemaining)
			{
				currentFlickerRate = flickerFasterRate;
			}
			else if (timer < flickerFastTimeRemaining)
			{
				currentFlickerRate = flickerFastRate;
			}
			else
			{
				currentFlickerRate = flickerRate;
			}

			// At timer 0.7 the rate is 0.25, and 0.7 % 0.25 = 0.2, which is above 0.125, so the
			// flicker colour shows. With a rate of 0 the remainder is NaN, the comparison is
			// false, and the normal colour stays.
			bool isFlickering = timer % currentFlickerRate > currentFlickerRate * 0.5f;
			// Flicker material
			bombRenderer.material.color = isFlickering ? bombFlickerColor : bombNormalColor;
			// Flicker Scale
			float scaleMultipler = 1.0f;
			if (currentFlickerRate != 0.0f)
			{
				// At timer 0.7 and rate 0.25, PingPong(5.6, 1) = 0.4, so the scale becomes 1 + 0.4
				// × 0.1 = 1.04.
				scaleMultipler = 1.0f + Mathf.PingPong(timer / (currentFlickerRate) * 2.0f, 1) * flickerScaleOffset;
			}
			rootTransform.localScale = scaleMultipler * Vector3.one;
		}

		private void UpdateFuseProgress(float timer)
		{
			if (duration == 0.0f)
			{
				return;
			}
			// With a duration of 5 and 2.5 s left, the fuse is drawn at half height.
			var progress = timer / duration;
			fuseTransform.localScale = new Vector3(1, progress, 1);
		}

		[Server]
		public void Explode()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.TimedBomb::Explode()' called when server was not active");
				return;
			}

			GameObject hitbox = GameManager.SpawnNetworkPrefab(explosionHitboxPrefab, transform.position, transform.rotation, true);
			hitbox.GetComponent<HitboxBase>().owner = _owner;
			// Disabling the component stops Update, so Explode is not called again before the
			// destroy takes effect.
			enabled = false;

			NetworkServer.Destroy(gameObject);
		}

		/// <summary>
		/// Returns true only on the server and only when the lit state actually changes.
		/// </summary>
		public bool SetIgnited(bool ignited)
		{
			if (!isServer)
			{
				return false;
			}

			if (ignited == isLit)
			{
				return false;
			}

			NetworkisLit = ignited;
			return true;
		}

		private void OnIsLitChanged(bool oldValue, bool newValue)
		{
			if (newValue)
			{
				fuseEffect.Play();
			}
			else
			{
				fuseEffect.Stop();
			}

			if (newValue)
			{
				// A new sound starts only if none is playing, so lighting an already burning fuse
				// again does not stack sounds.
				if (!fuseSoundInstance.isValid() && Service.Get<AudioManager>(out var audioManager))
				{
					fuseSoundInstance = audioManager.PlayEvent(fuseSoundEvent, transform.position, 1.0f, true, transform, true);
				}
			}
			else
			{
				if (fuseSoundInstance.isValid()) 
				{
					fuseSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				}
			}

			// just in case the update hasn't triggered yet
			if (!newValue)
			{
				// At timer 0 the remainder and the PingPong are both 0, so an unlit bomb shows its
				// normal colour at unit scale.
				UpdateFlicker(0.0f);
			}
		}
	}
}
