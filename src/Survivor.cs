/*
 * A survivor character that walks a small state machine. Wake moves her from Asleep to Following;
 * BeginBoarding moves her to Boarding; reaching the door makes her Boarded; Hurt or Devour while
 * she walks can make her Dead; ResetToInitial and ReviveAt force her back into a state. Update
 * runs visuals and limb animation on every frame that a GameManager exists, and runs movement and
 * health only while the game is Playing and unpaused. While following, she steers toward a slot
 * near the player, feeds Resonance light to the hero, and takes damage or heals depending on where
 * she stands. Her ILightSource values follow her state and health, and LightField reads them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
	/// <summary>The rescue objective — survivors wither in the dark and recover in light,
	/// and while awake near the player they feed the player's light.</summary>
	public class Survivor : MonoBehaviour, ILightSource
	{
		/// <summary>
		/// Setup adds each survivor here and OnDestroy removes it. IntroHideAll walks this list,
		/// and the resonance crowd bonus counts the awake survivors in it.
		/// </summary>
		public static readonly List<Survivor> All = new List<Survivor>();

		/// <summary>
		/// Dead is reached only through Die, which Hurt and Devour call only from Following or
		/// Boarding. ResetToInitial and ReviveAt set a state without checking the current one.
		/// </summary>
		public enum Mode { Asleep, Following, Boarding, Boarded, Dead }
		public Mode State = Mode.Asleep;
		public float Health;
		public float Invested;
		public float WakeProgress;

		public Vector3 SpawnPos;
		/// <summary>
		/// Setup and Relocate compute this from the spawn point. MoveTo and ReviveAt leave it
		/// unchanged.
		/// </summary>
		public float Progress;
		public bool IsAwake { get { return State == Mode.Following; } }
		public bool IsAsleep { get { return State == Mode.Asleep; } }

		/// <summary>
		/// The route is used only when the direct line to the player is blocked. It is cleared
		/// whenever the line is clear, so losing sight again always starts with a fresh FindPath.
		/// </summary>
		List<Pt> path;
		int pathIdx;
		float repathT;
		CharacterController cc;

		// ---- visuals ----
		Transform visualRoot;
		Transform torso, legL, legR, armL, armR;
		GameObject eyesOpen, eyesClosed;
		float walkAmt;
		float walkPhase;
		Transform coreT;
		Material coreMat, haloMat;
		AudioSource voice;
		float seed;
		/// <summary>
		/// These per-index offsets spread followers around the player. For index 7: 7%5=2 gives
		/// angle 0, and 7%3=1 gives distance 2.8.
		/// </summary>
		float followAngle;
		float followDist;
		/// <summary>
		/// Hurt sets this to 0.15 and it decays at 1 per second while playing. While it is above
		/// zero, UpdateVisual halves the core's flicker.
		/// </summary>
		float hurtFlash;
		Vector3 doorPos;

		public Vector3 FocusPoint { get { return transform.position + Vector3.up * 1.2f; } }

		public static Survivor Create(Transform parent, Vector3 pos, int index)
		{
			var go = new GameObject("Survivor" + index);
			go.transform.SetParent(parent, false);
			go.transform.position = pos + Vector3.up * 0.1f;
			// Layer 2 is Unity's built-in Ignore Raycast layer.
			go.layer = 2;
			var cc = go.AddComponent<CharacterController>();
			cc.height = 1.7f;
			cc.radius = 0.28f;
			// Height 1.7 with the center at 0.85 puts the capsule bottom at the transform origin.
			cc.center = new Vector3(0f, 0.85f, 0f);
			cc.stepOffset = 0.25f;
			var s = go.AddComponent<Survivor>();
			s.Setup(index, pos, cc);
			return s;
		}

		void Setup(int index, Vector3 pos, CharacterController c)
		{
			cc = c;
			// The same 0.1 lift as in Create. ResetToInitial returns here.
			SpawnPos = pos + Vector3.up * 0.1f;
			Progress = CityMap.Progress(pos.x, pos.z);
			// The seed offsets the idle bob, the ember pulse and the flicker noise, so survivors
			// don't animate in step.
			seed = index * 7.31f;
			followAngle = (index % 5) * 1.3f - 2.6f;
			followDist = 2.2f + (index % 3) * 0.6f;

			visualRoot = new GameObject("Visual").transform;
			visualRoot.SetParent(transform, false);

			// body parts; arms and eyes hang off the torso
			torso = MakePart(visualRoot, "Torso", b => Models.HumanBody(b, index), Vector3.zero, index);
			// Legs pivot at hip height, so their rotation swings them about the hip. Arms are
			// parented to the torso so they ride its bob and sway.
			legL = MakePart(visualRoot, "LegL", b => Models.HumanLeg(b, index), new Vector3(-0.1f, 0.84f, 0f), index);
			legR = MakePart(visualRoot, "LegR", b => Models.HumanLeg(b, index), new Vector3(0.1f, 0.84f, 0f), index);
			armL = MakePart(torso, "ArmL", b => Models.HumanArm(b, index), new Vector3(-0.33f, 1.38f, 0f), index);
			armR = MakePart(torso, "ArmR", b => Models.HumanArm(b, index), new Vector3(0.33f, 1.38f, 0f), index);
			eyesOpen = MakePart(torso, "EyesOpen", b => Models.HumanEyes(b, index, true), Vector3.zero, index).gameObject;
			eyesClosed = MakePart(torso, "EyesClosed", b => Models.HumanEyes(b, index, false), Vector3.zero, index).gameObject;

			// the glowing core at the heart of them, with a halo sprite around it
			coreMat = OwnedResources.Keep(gameObject, Gfx.Unlit(new Color(0.5f, 0.10f, 0.03f, 1f), null, false, false, 0.4f));
			coreT = Gfx.Prim(PrimitiveType.Sphere, visualRoot, new Vector3(0f, 1.12f, 0.2f), new Vector3(0.1f, 0.1f, 0.1f), coreMat).transform;
			haloMat = OwnedResources.Keep(gameObject, Gfx.Unlit(new Color(1f, 0.8f, 0.45f, 0.4f), Gfx.TexHalo, true, false, 0.2f));
			Gfx.Sprite(visualRoot, new Vector3(0f, 1.1f, 0f), new Vector2(2.6f, 2.6f), haloMat, false);

			// SetPosture runs before registration, so the first frame already shows the correct
			// eyes and slump. Joining All and LightField comes last, once the object is fully
			// built.
			voice = ProcAudio.Source(gameObject, "wake", false, 1f, true, AudioBus.Auto);
			SetPosture();
			All.Add(this);
			LightField.Register(this);
		}

		/// <summary>Builds one part of the body as a merged mesh.</summary>
		static Transform MakePart(Transform parent, string name, System.Action<MeshBatch> build, Vector3 pivot, int index)
		{
			// The callback fills the batch. The mesh name carries the index, and the mesh is
			// handed to LevelBuilder.TrackMesh.
			var b = new MeshBatch();
			build(b);
			var mesh = b.Build("PG_Human_" + name + index);
			LevelBuilder.TrackMesh(mesh);
			var go = Gfx.MeshObject(parent, mesh, Gfx.Lit(Color.white), name);
			go.transform.localPosition = pivot;
			return go.transform;
		}

		void OnDestroy()
		{
			All.Remove(this);
			LightField.Unregister(this);
		}

		/// <summary>
		/// Walk strength eases toward horizontal speed divided by 2.6 at 6 per second. For example,
		/// 1.3 m/s gives a target of 0.5, which is reached from rest in about 0.08 s, with legs
		/// swinging ±18°. Stride phase advances only above 0.02 strength, and the idle bob fades as
		/// walking rises.
		/// </summary>
		void UpdateAnim(float dt)
		{
			Vector3 vel = cc != null ? cc.velocity : Vector3.zero;
			float spd = new Vector2(vel.x, vel.z).magnitude;
			bool moving = (State == Mode.Following || State == Mode.Boarding) && spd > 0.25f;
			float target = moving ? Mathf.Clamp01(spd / 2.6f) : 0f;
			walkAmt = Mathf.MoveTowards(walkAmt, target, dt * 6f);
			if (walkAmt > 0.02f) walkPhase += dt * (6.5f + 3.2f * Mathf.Clamp01(spd / GameConfig.SurvivorSpeed));
			float swing = Mathf.Sin(walkPhase) * walkAmt;
			float idle = 1f - walkAmt;
			float idleBob = Mathf.Sin(Time.time * 1.5f + seed);
			// the body leans forward into the walk
			legL.localRotation = Quaternion.Euler(swing * 36f, 0f, 0f);
			legR.localRotation = Quaternion.Euler(-swing * 36f, 0f, 0f);
			armL.localRotation = Quaternion.Euler(-swing * 30f, 0f, 3f + idleBob * 1.5f * idle);
			armR.localRotation = Quaternion.Euler(swing * 30f, 0f, -3f - idleBob * 1.5f * idle);
			// Abs(sin) gives two lifts per stride cycle, each at most 0.045 scaled by walk
			// strength.
			torso.localPosition = new Vector3(0f, Mathf.Abs(Mathf.Sin(walkPhase)) * 0.045f * walkAmt + idleBob * 0.004f * idle, 0f);
			torso.localRotation = Quaternion.Euler(4f * walkAmt, Mathf.Sin(walkPhase) * 5f * walkAmt, 0f);
		}

		/// <summary>Hides or shows every survivor not yet boarded, so the intro can reveal them one at a time.</summary>
		public static void IntroHideAll(bool hide)
		{
			// Boarded survivors are skipped, so they stay hidden. Only visualRoot is toggled; the
			// controller and the light registration stay as they were.
			for (int i = 0; i < All.Count; i++)
			{
				var s = All[i];
				if (s == null || s.visualRoot == null || s.State == Mode.Boarded) continue;
				s.visualRoot.gameObject.SetActive(!hide);
			}
		}

		public void Relocate(Vector3 p)
		{
			// The controller is switched off around the write so the teleport takes effect.
			// Relocate also moves SpawnPos and Progress, so a later reset returns here.
			cc.enabled = false;
			transform.position = p + Vector3.up * 0.1f;
			cc.enabled = true;
			SpawnPos = p + Vector3.up * 0.1f;
			Progress = CityMap.Progress(p.x, p.z);
		}

		/// <summary>Wakes a sleeping survivor, who then follows the player.</summary>
		public void Wake()
		{
			// Repeated calls, or calls on a non-sleeping survivor, do nothing.
			if (State != Mode.Asleep) return;
			State = Mode.Following;
			Health = GameConfig.SurvivorWakeHealth;
			WakeProgress = 1f;
			SetPosture();
			var gm = GameManager.Instance;
			if (gm != null) gm.OnSurvivorWoken(this);
			ProcAudio.OneShot(voice, "wake", 0.9f, 1f);
			TimedFx.Spawn(LightPosition, 1f, 8f, new Color(1f, 0.85f, 0.5f, 0.8f), 0.5f);
		}

		public void Hurt(float dmg)
		{
			// Damage applies only while she walks. Crossing zero calls Die, which guards against
			// running twice.
			if (State != Mode.Following && State != Mode.Boarding) return;
			Health -= dmg;
			hurtFlash = 0.15f;
			if (Health <= 0f) Die();
		}

		public void Heal(float hp)
		{
			// Boarding survivors are not healed. Health is capped at SurvivorMaxHealth.
			if (State != Mode.Following) return;
			Health = Mathf.Min(GameConfig.SurvivorMaxHealth, Health + hp);
		}

		public void GiveLight(float amount)
		{
			// There is no state check, and health is floored at 1, so this never kills her. For
			// example, Health 30 and amount 50 leave 1.
			Health = Mathf.Max(1f, Health - amount);
			Invested = 0f;
		}

		/// <summary>Eaten — she does not come back from that.</summary>
		public void Devour()
		{
			if (State != Mode.Following && State != Mode.Boarding) return;
			Health = 0f;
			Die();
		}

		void Die()
		{
			// Once dead, further calls return before the notification and the orb spawn.
			if (State == Mode.Dead) return;
			State = Mode.Dead;
			Health = 0f;
			SetPosture();
			var gm = GameManager.Instance;
			if (gm != null) gm.OnSurvivorDied(this);
			// drops a small light orb where she falls, like a candle going out
			LightOrb.Spawn(transform.position, 10f);
		}

		/// <summary>
		/// Only a following survivor can start boarding. She then walks straight to the door, as
		/// UpdateBoarding does.
		/// </summary>
		public void BeginBoarding(Vector3 door)
		{
			if (State != Mode.Following) return;
			State = Mode.Boarding;
			doorPos = door;
		}

		/// <summary>Back asleep at the spawn point, head down again.</summary>
		public void ResetToInitial()
		{
			State = Mode.Asleep;
			Health = 0f;
			Invested = 0f;
			WakeProgress = 0f;
			// SetVisible(true) re-enables the controller and re-registers the light that boarding
			// had turned off.
			MoveTo(SpawnPos);
			SetVisible(true);
			SetPosture();
		}

		/// <summary>Brings her back, following, at the given point.</summary>
		public void ReviveAt(Vector3 pos)
		{
			State = Mode.Following;
			// Health is at least 60, so a dead survivor with 0 health returns at 60.
			Health = Mathf.Max(60f, Health);
			MoveTo(pos);
			SetVisible(true);
			SetPosture();
		}

		void MoveTo(Vector3 pos)
		{
			cc.enabled = false;
			transform.position = pos;
			cc.enabled = true;
		}

		/// <summary>
		/// Hiding also disables the collider and removes her from the light field.
		/// </summary>
		void SetVisible(bool v)
		{
			visualRoot.gameObject.SetActive(v);
			cc.enabled = v;
			if (v) LightField.Register(this);
			else LightField.Unregister(this);
		}

		void SetPosture()
		{
			bool awake = State == Mode.Following || State == Mode.Boarding || State == Mode.Boarded;
			if (eyesOpen != null) eyesOpen.SetActive(awake);
			if (eyesClosed != null) eyesClosed.SetActive(!awake);

			if (State == Mode.Dead)
			{
				// Dead bodies are tipped nearly flat and lowered. The early return keeps the
				// zero-position reset below from undoing that.
				visualRoot.localRotation = Quaternion.Euler(86f, 0f, 0f);
				visualRoot.localPosition = new Vector3(0f, 0.12f, 0f);
				return;
			}
			else if (State == Mode.Asleep)
				visualRoot.localRotation = Quaternion.Euler(14f, 0f, 0f);
			else
				visualRoot.localRotation = Quaternion.identity;
			visualRoot.localPosition = Vector3.zero;
		}

		void Update()
		{
			var gm = GameManager.Instance;
			if (gm == null) return;
			float dt = Time.deltaTime;
			UpdateVisual();
			UpdateAnim(dt);

			// The sleep label is drawn regardless of game state or pause.
			if (State == Mode.Asleep)
				GameUI.Label(transform.position + Vector3.up * 2.2f, "потухший", new Color(1f, 0.45f, 0.3f, 1f), 3.8f,
					transform.position + Vector3.up * 1.1f, 0.94f);

			// Everything after this is gameplay, so it stops while the game is paused or not
			// playing.
			if (gm.State != GameState.Playing || gm.Paused) return;
			hurtFlash = Mathf.MoveTowards(hurtFlash, 0f, dt);

			if (State == Mode.Following)
				UpdateFollowing(dt, gm);
			else if (State == Mode.Boarding)
				UpdateBoarding(dt);
		}

		void UpdateFollowing(float dt, GameManager gm)
		{
			var player = PlayerController.Instance;
			if (player == null) return;
			Vector3 ppos = player.transform.position;
			Vector3 pos = transform.position;
			Vector3 toP = ppos - pos;
			toP.y = 0f;
			float distP = toP.magnitude;

			float speed = GameConfig.SurvivorSpeed;
			// Beyond 9 m she moves 1.5× faster. Beyond 48 m she teleports 3 m behind the player
			// and skips this frame's light and health logic.
			if (distP > 9f) speed *= 1.5f;
			if (distP > 48f)
			{
				MoveTo(ppos - player.transform.forward * 3f + Vector3.up * 0.1f);
				path = null;
				return;
			}
			else
			{
				Vector3 target = ppos;
				if (CityMap.LineClear(pos.x, pos.z, ppos.x, ppos.z, 0.45f, true))
				{
					path = null;
					// The slot lies behind the player by 0.6×followDist and to the side by
					// sin(angle)×0.8×followDist. For index 0 that is 1.32 back and about 0.91 to
					// the left. If the slot itself is blocked, she heads for the player instead.
					Vector3 goal = ppos - player.transform.forward * (followDist * 0.6f)
					               + player.transform.right * Mathf.Sin(followAngle) * (followDist * 0.8f);
					if (CityMap.LineClear(pos.x, pos.z, goal.x, goal.z, 0.45f, true)) target = goal;
				}
				else
				{
					// lost line of sight: walk a route, recomputed a few times a second as the player moves
					repathT -= dt;
					if (path == null || repathT <= 0f)
					{
						repathT = 0.6f;
						// A route is reused for up to 0.6 s. Index 1 skips the first point, which
						// is the start position.
						path = CityMap.FindPath(new Pt(pos.x, pos.z), new Pt(ppos.x, ppos.z), false, 0f);
						pathIdx = 1;
					}
					if (path != null && path.Count > 1)
					{
						if (pathIdx >= path.Count) pathIdx = path.Count - 1;
						Vector3 wp = new Vector3(path[pathIdx].X, 0f, path[pathIdx].Z);
						Vector3 toWp = wp - pos;
						toWp.y = 0f;
						// She advances to the next waypoint within 1.3 m, but never past the last
						// one.
						if (toWp.magnitude < 1.3f && pathIdx < path.Count - 1) pathIdx++;
						target = new Vector3(path[pathIdx].X, 0f, path[pathIdx].Z);
					}
				}
				Vector3 d = target - pos;
				d.y = 0f;
				float dist = d.magnitude;
				Vector3 mv = Vector3.zero;
				// She stands still within 2.3 m of the player or 0.6 m of the target. Speed is
				// scaled by dist/2+0.3, so 1 m out gives 0.8× speed.
				if (distP > 2.3f && dist > 0.6f)
					mv = d.normalized * speed * Mathf.Clamp01(dist / 2f + 0.3f);
				cc.SimpleMove(mv);
				// When idle she turns to face the player. The 1-exp(-8dt) blend makes the turn
				// rate independent of frame rate.
				Vector3 face = mv.sqrMagnitude > 0.01f ? mv : toP;
				if (face.sqrMagnitude > 0.01f)
				{
					Quaternion look = Quaternion.LookRotation(face.normalized, Vector3.up);
					transform.rotation = Quaternion.Slerp(transform.rotation, look, 1f - Mathf.Exp(-8f * dt));
				}
			}

			// light feedback: an awake survivor close to the player feeds the player's light,
			// a little more for every other survivor awake at the same time
			float healthFrac = Mathf.Clamp01(Health / GameConfig.SurvivorMaxHealth);
			// Each awake survivor in range adds its own gain. n includes herself, so 3 awake
			// survivors give crowd 1.16. Gain also scales with her health fraction.
			if (distP < Mathf.Max(4f, player.Hero.LightRadius))
			{
				int n = 0;
				for (int i = 0; i < All.Count; i++)
					if (All[i].IsAwake) n++;
				float crowd = 1f + 0.08f * Mathf.Max(0, n - 1);
				player.Hero.Gain(GameConfig.ResonancePerSec * GameDifficulty.ResonanceScale * dt * healthFrac * crowd, LightReason.Resonance);
			}

			// location awareness: healed at the hearth, hurt in the dark, slowly recovering elsewhere
			if (gm.Dir != null && gm.Dir.IsInHearth(pos))
				Heal(GameConfig.HearthHealPerSec * dt);
			else if (LightField.Sample(pos + Vector3.up * 1f, this) < GameConfig.DarkThreshold)
				Hurt(GameConfig.DarknessDps * dt);
			else
				Heal(GameConfig.SurvivorRegenPerSec * dt);
		}

		/// <summary>
		/// Within 1.4 m horizontally she is Boarded, hidden and reported to the bus. Otherwise she
		/// walks straight at a fixed 5 m/s with no pathfinding or darkness checks.
		/// </summary>
		void UpdateBoarding(float dt)
		{
			Vector3 pos = transform.position;
			Vector3 d = doorPos - pos;
			d.y = 0f;
			if (d.magnitude < 1.4f)
			{
				State = Mode.Boarded;
				SetVisible(false);
				if (Bus.Instance != null) Bus.Instance.OnBoarded(this);
			}
			else
			{
				cc.SimpleMove(d.normalized * 5f);
				transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d.normalized, Vector3.up),
					1f - Mathf.Exp(-10f * dt));
			}
		}

		void UpdateVisual()
		{
			// Boarded survivors also fall into the awake branch, though they are hidden.
			float healthFrac = Mathf.Clamp01(Health / GameConfig.SurvivorMaxHealth);
			if (State == Mode.Asleep)
			{
				// a dim, slowly pulsing ember while asleep
				float glow = 0.6f + 0.4f * Mathf.Sin(Time.time * 1.7f + seed);
				coreMat.SetColor("_Color", new Color(0.55f * glow, 0.10f * glow, 0.03f * glow, 1f));
				coreT.localScale = new Vector3(0.1f, 0.1f, 0.1f);
				haloMat.SetColor("_Color", new Color(0.9f, 0.22f, 0.06f, 0.18f * glow));
			}
			else if (State == Mode.Dead)
			{
				coreMat.SetColor("_Color", new Color(0.05f, 0.03f, 0.03f, 1f));
				haloMat.SetColor("_Color", new Color(0f, 0f, 0f, 0f));
			}
			else
			{
				float flick = 0.9f + 0.1f * Mathf.PerlinNoise(Time.time * 8f + seed, seed);
				if (hurtFlash > 0f) flick *= 0.5f;
				var color = Color.Lerp(new Color(0.8f, 0.2f, 0.06f, 1f), new Color(1f, 0.82f, 0.48f, 1f), healthFrac);
				color = color * flick;
				color.a = 1f;
				coreMat.SetColor("_Color", color);
				// Core radius grows from 0.09 to 0.19 with health. Halo alpha grows from 0.15 to
				// 0.55.
				float r = 0.09f + 0.1f * healthFrac;
				coreT.localScale = new Vector3(r, r, r);
				haloMat.SetColor("_Color", new Color(color.r, color.g, color.b, 0.15f + 0.4f * healthFrac));
			}
		}

		// ---- ILightSource: small and dim, brighter the healthier she is ----
		public Vector3 LightPosition { get { return transform.position + Vector3.up * 1.2f; } }
		/// <summary>
		/// Awake radius runs from 3.2 at zero health to 6.2 at full, and half health gives 4.7.
		/// </summary>
		public float LightRadius
		{
			get
			{
				if (State == Mode.Dead || State == Mode.Boarded) return 0f;
				if (State == Mode.Asleep) return 0.9f;
				return 3.2f + 3f * Mathf.Clamp01(Health / GameConfig.SurvivorMaxHealth);
			}
		}
		public float LightIntensity
		{
			get
			{
				if (State == Mode.Dead || State == Mode.Boarded) return 0f;
				if (State == Mode.Asleep) return 0.12f;
				float healthFrac = Mathf.Clamp01(Health / GameConfig.SurvivorMaxHealth);
				// Awake intensity runs from 0.2 to 0.65 with health.
				return 0.2f + 0.45f * healthFrac;
			}
		}
		public Color LightColor
		{
			// Dead and Boarded survivors also return the warm color, but their intensity is zero.
			get { return State == Mode.Asleep ? new Color(1f, 0.30f, 0.10f, 1f) : new Color(1f, 0.80f, 0.50f, 1f); }
		}
	}
}
