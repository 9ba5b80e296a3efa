using UnityEngine;

namespace SelvoVio
{
	/// <summary>
	/// One mixer bus; every one-shot, ambience bed and voice picks one of these.
	/// </summary>
	public enum AudioBus { Auto, Effects, Ambience, Interface }

	// ============================================================ game services
	// The small interfaces, structs and enums the gameplay shares.

	/// <summary>What a FLASH does when it lands: stuns the target for the given time.</summary>
	public interface IFlashTarget
	{
		/// <summary>
		/// stunTime is how long the target stays stunned.
		/// </summary>
		void OnFlash(float stunTime);
	}

	/// <summary>
	/// Every place the game reads input from. Polled once per frame.
	/// </summary>
	public interface IGameInput
	{
		bool Held(GKey key);      // key currently down
		/// <summary>
		/// True only on the frame the key goes down, while Held stays true as long as it is down.
		/// </summary>
		bool Down(GKey key);      // key pressed this frame
		bool MouseHeld(int button);
		bool MouseDown(int button);
		Vector2 LookDelta();      // relative mouse motion this frame
		float Scroll();           // positive = wheel up
	}

	/// <summary>Something that emits light (Lamp, Hero, Orb, Survivor...).</summary>
	public interface ILightSource
	{
		Vector3 LightPosition { get; }
		/// <summary>
		/// Past this distance the source adds nothing.
		/// </summary>
		float LightRadius { get; }      // radius where the contribution reaches 0
		float LightIntensity { get; }
		Color LightColor { get; }
	}

	/// <summary>Anything that can be damaged by light.</summary>
	public interface ILightTarget
	{
		void OnLightHit(float damage);
	}

	/// <summary>
	/// Why Light energy is gained or spent. <c>Count</c> is the number of reasons.
	/// </summary>
	public enum LightReason
	{
		/// <summary>
		/// The values run consecutively from 0, so Count equals the number of reasons. New reasons
		/// must go before Count.
		/// </summary>
		Other = 0,
		Lamp,
		Orb,
		Resonance,   // a survivor awake near the player  (GameConfig.ResonancePerSec)
		Pizza,
		Hearth,
		Rescue,
		Respawn,
		Smolder,
		Aura,
		Shot,
		Beam,
		Flash,
		Guide,
		Wake,
		Heal,
		FeedLamp,
		FeedBus,
		FeedGenerator,
		Enemy,
		Decoy,
		Debug,
		/// <summary>
		/// Must stay last, or it no longer equals the number of reasons.
		/// </summary>
		Count,       // number of values above (not a real reason)
	}

	/// <summary>One segment of a line of light.</summary>
	public struct BeamSeg
	{
		public Vector3 O;            // point the segment starts from
		/// <summary>
		/// Paired with Len, this gives how far the segment reaches from O.
		/// </summary>
		public Vector3 D;            // direction of this segment
		public float Len;
		public bool Reflected;
		public float Focus;
	}

	/// <summary>The two kinds of optic.</summary>
	public enum OpticKind { Mirror, Lens }

	// ----------------------------------------------------------- catalog

	/// <summary>Enemy archetypes.</summary>
	public enum EnemyKind { Shade, Snuffer, Eater }

	/// <summary>The kinds of damage light can deal.</summary>
	public enum DamageKind { Flash, Beam, Light }

	/// <summary>Animation state of an enemy for one frame.</summary>
	public struct EnemyPose
	{
		public float Age;
		public float Speed;
		public bool Attacking;
		public float Stun;
		public float Hit;
		public float Bite;
	}

	/// <summary>What the player is currently focused on.</summary>
	public enum FocusKind { None, Lamp, Sleeper, Hurt, Orb, Bus, Generator, Pizza, Optic }

	/// <summary>Difficulty levels.</summary>
	public enum Challenge { Gentle, Standard, Harsh }

	/// <summary>Keys the game reads.</summary>
	public enum GKey
	{
		W, A, S, D,
		E, F, Q, R,
		G, Tab, Shift, Esc,
		Space, Enter,
		Minus, Equals,
		F1, F2, F3, F4, F5, F6,
		Up, Down, Left, Right,
		F7
	}

	/// <summary>The global state machine. Title -> Intro -> Playing -> Dead/Victory -> Ending.</summary>
	public enum GameState { Title, Intro, Playing, Dead, Victory, Ending }
}
