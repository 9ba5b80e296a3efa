/*
 * Central singleton that builds the player, attaches the game's subsystems and owns the per-frame
 * state machine (Title, Intro, Playing, Dead, Victory, Ending). Awake creates everything once.
 * BuildWorld tears down the previous world, clears the static registries and regenerates the city
 * for a new run or for the next endless city. Restart, new endless run and next city are only
 * flagged when requested and are carried out at the top of the next Update, before the state
 * switch runs. Other components report events back through Instance (OnHeroDied, Win, Notify,
 * Think), and those calls are ignored unless the state matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy and in ResetStatics, so a play session never
        /// starts holding a manager from an earlier one.
        /// </summary>
        public static GameManager Instance;

        public GameState State;
        public bool Paused;
        public PlayerController Player;
        public HeroLight Hero;
        public Director Dir;
        public GameUI UI;
        public MenuUI Menu;
        public FeatherHealthBar Bar;
        /// <summary>
        /// Reset to 1 by every BuildWorld; code that may run without a manager reads TideFactorSafe
        /// instead.
        /// </summary>
        public float TideFactor = 1f;
        public IntroDirector Intro;
        public EndingDirector Ending;
        public Transform WorldRoot;
        /// <summary>
        /// Reset to the hero's starting life in BuildWorld and ticked with PlayTime while unpaused.
        /// SaveLightReport dumps it as CSV on each death or win.
        /// </summary>
        public readonly LightLedger Economy = new LightLedger();
        public bool ControlHintsVisible = true;

        // Stats
        public int LampsDied, SurvivorsWoken, SurvivorsLost, EnemiesKilled, Deaths;
        public float PlayTime;
        public float WinFade;

        public bool DebugOverlay;

        // Бесконечный город
        public bool Endless;
        public int City = 1;
        /// <summary>
        /// An endless run starts with 3 returns. Each new city adds one, up to 5, and each endless
        /// respawn spends one.
        /// </summary>
        public const int EndlessReturnsStart = 3; public const int EndlessReturnsMax = 5;
        public int ReturnsLeft;
        public bool RunOver;
        public bool Cheated;
        public int LastRank;
        [NonSerialized] public RunRecord LastRecord;   // для экрана итогов
        // Время забега данного города (без пауз).
        public float CityTime;      // secs of play in current city
        /// <summary>
        /// Sum of bus-boarded survivors over all cities of the endless run, added to in Win.
        /// </summary>
        int endlessSaved;
        /// <summary>
        /// Ensures one endless record submission per run; ResetEndlessRun clears it.
        /// </summary>
        bool endlessSubmitted;
        /// <summary>
        /// Example: an endless run in City 3 that is still playing counts 2 cities; in Victory it
        /// counts 3. Classic mode always reports 0.
        /// </summary>
        public int CitiesCleared => Endless ? (City - 1) + (State == GameState.Victory ? 1 : 0) : 0;
        /// <summary>
        /// Deferred requests, set by NextCity and Restart and consumed at the start of the next
        /// Update.
        /// </summary>
        bool nextCityRequested, newEndlessRequested;

        public static float TideFactorSafe => Instance != null ? Instance.TideFactor : 1f;

        // Сложность выбирается до старта: здесь — какой она была в ЭТОМ забеге, чтобы
        // отказаться «в последний момент» (рекорд без учёта режима был бы обманом).
        Challenge runDifficulty;
        bool difficultyTouched;
        /// <summary>
        /// False once a debug cheat was used or the difficulty changed mid-run. Such runs still get
        /// a LastRecord, but it is not submitted and the rank stays 0.
        /// </summary>
        public bool RunCounts => !Cheated && !difficultyTouched;

        bool restartRequested;

        // Onboarding: ask Wisp automatically so the player learns by doing
        float autoGuideT = -1f;
        /// <summary>
        /// Keys of thoughts already shown. It is cleared only when a fresh run is built, so in a
        /// continued endless run each thought appears once for the whole run.
        /// </summary>
        readonly System.Collections.Generic.HashSet<string> thoughtsSeen = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Countdown to the one-time arrival thought, set to 3.5 seconds by BeginPlay.
        /// </summary>
        float startThoughtT = -1f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Instance = null;

        /// <summary>
        /// Order matters here. Instance is set first so the components added afterwards can reach
        /// it. Player.Init must run before LowRes takes its camera. BuildWorld needs Dir, Hero and
        /// UI to exist. Settings are applied last, when Player exists and State is Title, so Apply
        /// also sets the camera FOV.
        /// </summary>
        void Awake()
        {
            Instance = this;
            GameConfig.ResetDefaults();
            gameObject.AddComponent<AudioMix>();
            Gfx.Init();
            Application.targetFrameRate = 60;

            // Player & systems
            var pgo = new GameObject("Player");
            // Parenting the player under this object makes IsOurCamera accept its cameras, so
            // DisableOtherCameras leaves them running.
            pgo.transform.SetParent(transform, false);
            Player = pgo.AddComponent<PlayerController>();
            Player.Init();
            Hero = Player.Hero;
            Dir = gameObject.AddComponent<Director>();
            UI = gameObject.AddComponent<GameUI>();
            Menu = gameObject.AddComponent<MenuUI>();
            Bar = gameObject.AddComponent<FeatherHealthBar>();
            Intro = gameObject.AddComponent<IntroDirector>();
            Ending = gameObject.AddComponent<EndingDirector>();
            gameObject.AddComponent<LowRes>().Init(Player.Cam);
            GuideWisp.Create(transform);

            // Only our game camera + UI camera. Old editor scene may contain leftover cameras.
            DisableOtherCameras();

            BuildWorld();
            State = GameState.Title;
            GameSettings.Load(); GameSettings.Apply();
            gameObject.AddComponent<MusicDirector>();
            if (Debug.isDebugBuild) gameObject.AddComponent<DevBalancePanel>();
            GameSmoke.AttachIfRequested(this);
        }

        /// <summary>
        /// Deactivates the GameObject of every camera that Camera.allCameras lists, except the
        /// player camera and any camera inside this manager's hierarchy.
        /// </summary>
        void DisableOtherCameras()
        {
            var all = Camera.allCameras;
            for (int i = 0; i < all.Length; i++)
            {
                var c = all[i];
                if (c == Player.Cam) continue;
                if (IsOurCamera(c)) continue;
                c.gameObject.SetActive(false);
            }
        }

        bool IsOurCamera(Camera c)
        {
            return c.transform.IsChildOf(transform);
        }

        /// <summary>
        /// keepRun is true only when moving to the next endless city: thoughts, Deaths, PlayTime,
        /// the cheat and difficulty flags and the last record then survive, and control hints stay
        /// hidden. A startLife above zero overrides GameConfig.StartLight for the hero.
        /// </summary>
        void BuildWorld(bool keepRun = false, float startLife = -1)
        {
            if (!keepRun) thoughtsSeen.Clear();   // город продолжается — Проводник напоминает реже
            startThoughtT = -1f;
            ControlHintsVisible = !keepRun;

            // Destroy only takes effect at the end of the frame. Deactivating first takes the old
            // world out of play immediately, before the new one is built alongside it.
            if (WorldRoot != null) { WorldRoot.gameObject.SetActive(false); Destroy(WorldRoot.gameObject); }
            // Clear statics BEFORE world build and player init (Awake order matters)
            LightField.Clear(); Lamp.All.Clear(); Survivor.All.Clear(); Enemy.All.Clear();
            LightOrb.All.Clear(); Pizza.All.Clear(); Growth.All.Clear(); LightOptic.All.Clear();
            Generator.All.Clear();
            Player.RegisterLights();
            GuideWisp.ResetAll();
            if (GuideWisp.Instance != null) LightField.Register(GuideWisp.Instance);

            // Classic always builds city 1 with seed 0. Endless City n uses seed n-1, so endless
            // City 1 shares the classic layout seed.
            GameDifficulty.City = Endless ? City : 1;
            LevelBuilder.CitySeed = Endless ? (City - 1) : 0;
            WorldRoot = new GameObject("World").transform;
            LevelBuilder.Build(WorldRoot);
            AudioMix.AddTunnelZone(WorldRoot);
            Dir.ResetAll();
            Hero.ResetFor(startLife > 0 ? startLife : GameConfig.StartLight);
            Player.TeleportTo(LevelBuilder.StartPos, 0f);
            Player.ResetWalked();
            TideFactor = 1f;

            LampsDied = 0; SurvivorsWoken = 0; SurvivorsLost = 0; EnemiesKilled = 0; WinFade = 0;
            CityTime = 0;
            if (!keepRun) { Deaths = 0; PlayTime = 0; Cheated = false; difficultyTouched = false; LastRank = 0; LastRecord = null; }
            // Runs after Hero.ResetFor, so the ledger starts from the life the hero actually
            // begins with.
            Economy.Reset(Hero.Life);
            if (UI != null) UI.ResetRun();
        }

        /// <summary>
        /// Endless mode turns a restart into a fresh endless run, which submits the current run's
        /// record first.
        /// </summary>
        public void Restart()
        {
            if (Endless) { newEndlessRequested = true; return; }
            restartRequested = true;
        }

        /// <summary>
        /// Only works from the title screen. If there is no Intro, or Intro.Begin returns false,
        /// play begins at once; otherwise FinishIntro calls BeginPlay later.
        /// </summary>
        public void StartGame()
        {
            if (State != GameState.Title) return;
            Endless = false;
            City = 1;
            if (Intro != null && Intro.Begin())
            {
                State = GameState.Intro;
                return;
            }
            BeginPlay();
        }

        /// <summary>
        /// Endless mode skips the intro and goes straight into play.
        /// </summary>
        public void StartEndless()
        {
            if (State != GameState.Title) return;
            ResetEndlessRun();
            BeginPlay();
        }

        void ResetEndlessRun()
        {
            Endless = true;
            City = 1;
            ReturnsLeft = EndlessReturnsStart;
            RunOver = false;
            endlessSubmitted = false; endlessSaved = 0;
            LastRank = 0; LastRecord = null;
        }

        /// <summary>
        /// Shared entry into play: it arms both onboarding timers and snapshots the difficulty so a
        /// mid-run change can be detected.
        /// </summary>
        void BeginPlay()
        {
            State = GameState.Playing;
            autoGuideT = 2f;
            startThoughtT = 3.5f;
            runDifficulty = GameDifficulty.Mode;
            difficultyTouched = false;
            if (Endless) Notify("Бесконечный город. Автобус увезёт дальше, но следующий город темнее. Возвращений к очагу: " + ReturnsLeft);
            else Notify("Иди к свету на горизонте. У лампы зажми E: вдох. Потухших людей буди выдохом (F)");
        }

        /// <summary>
        /// Has effect only on the victory screen of an endless run; the city switch itself happens
        /// in the next Update.
        /// </summary>
        public void NextCity()
        {
            if (!(Endless && State == GameState.Victory)) return;
            nextCityRequested = true;
        }

        /// <summary>
        /// Mode 0 is classic and 1 is endless. The Returns field is filled from Deaths. The
        /// invariant culture keeps the date string the same on every system locale.
        /// </summary>
        RunRecord MakeRecord(int mode, int cities, int saved) => new RunRecord
        {
            Mode = mode, Difficulty = (int)runDifficulty,
            Seconds = PlayTime, Cities = cities, Returns = Deaths, Saved = saved,
            Date = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// A classic run always records one city, with only this city's boarded survivors as saved.
        /// </summary>
        void SubmitClassicRecord(int boarded)
        {
            LastRecord = MakeRecord(0, 1, boarded);
            LastRank = RunCounts ? RecordsStore.Submit(LastRecord) : 0;
        }

        /// <summary>
        /// Example: dying for good in City 1 gives 0 cities cleared, so LastRecord is built for the
        /// summary screen but not submitted, and LastRank stays 0.
        /// </summary>
        void SubmitEndlessRecord()
        {
            if (!Endless || endlessSubmitted) return;
            endlessSubmitted = true;
            int cities = CitiesCleared;
            LastRecord = MakeRecord(1, cities, endlessSaved);
            LastRank = RunCounts && cities >= 1 ? RecordsStore.Submit(LastRecord) : 0;
        }

        /// <summary>
        /// HashSet.Add returns false for a key already present, so each key is shown at most once.
        /// Calls made while paused or outside play are dropped without marking the key, so that
        /// thought can still appear later.
        /// </summary>
        public void Think(string key, string text)
        {
            if (State != GameState.Playing || Paused) return;
            if (!thoughtsSeen.Add(key)) return;
            if (UI != null) UI.Think(text);
        }

        /// <summary>
        /// Returns the player to the start position and refreshes the culler, if there is one,
        /// before play begins after the intro.
        /// </summary>
        public void FinishIntro()
        {
            if (State != GameState.Intro) return;
            Player.TeleportTo(LevelBuilder.StartPos, 0f);
            Player.ResetHead();
            if (LevelBuilder.Culler != null) LevelBuilder.Culler.Refresh();
            BeginPlay();
        }

        /// <summary>
        /// Submitting first is harmless in classic mode or when the record was already sent,
        /// because SubmitEndlessRecord then returns at once. The time scale and pause flag are
        /// reset so the title screen is not frozen. The world is rebuilt as a fresh run.
        /// </summary>
        public void QuitToMenu()
        {
            if (Intro != null) Intro.Abort();
            if (Ending != null) Ending.Abort();
            SubmitEndlessRecord();
            Endless = false;
            City = 1;
            Time.timeScale = 1f;
            Paused = false;
            BuildWorld();
            State = GameState.Title;
            if (Menu != null) Menu.ShowRoot();
        }

        public void QuitGame() => Application.Quit();

        /// <summary>
        /// Example in endless mode with 1 return left: after a death, R respawns and leaves 0. The
        /// next death sets RunOver in OnHeroDied, and R then starts a new endless run instead of
        /// respawning.
        /// </summary>
        public void Respawn()
        {
            if (State != GameState.Dead) return;
            if (Endless){ if (RunOver || ReturnsLeft <= 0) return; ReturnsLeft--; }
            Dir.Respawn();
            State = GameState.Playing;
        }

        public void Notify(string msg)
        {
            if (UI != null) UI.Notify(msg);
        }

        /// <summary>
        /// Accepted only during play, so several death reports in one frame count as one death.
        /// </summary>
        public void OnHeroDied()
        {
            if (State != GameState.Playing) return;
            State = GameState.Dead; Deaths++;
            SaveLightReport();
            ProcAudio.OneShot(Player.Sfx, "tide", 1f, 0.8f);
            if (Endless && ReturnsLeft <= 0){ RunOver = true; SubmitEndlessRecord(); }
        }

        /// <summary>
        /// In endless mode the win sound plays at once and the boarded count is added to the run
        /// total. In classic mode the record is submitted and the ending cinematic is tried; if
        /// Ending.Begin fails, the state falls back to Victory and the later check plays the sound.
        /// </summary>
        public void Win()
        {
            if (State != GameState.Playing) return;
            State = GameState.Victory; WinFade = 0f;
            SaveLightReport();
            // Автобус увёз очередную партию в ЭТОМ городе. В бесконечном режиме спасённые копятся за весь забег.
            var bus = Bus.Instance;
            int boarded = bus != null ? bus.BoardedCount : 0;
            if (Endless){ ProcAudio.OneShot(Player.Sfx, "win", 1f, 1f); endlessSaved += boarded; }
            else
            {
                SubmitClassicRecord(boarded);
                if (Ending != null) { State = GameState.Ending; if (!Ending.Begin()) State = GameState.Victory; }
            }
            if (State == GameState.Victory && !Endless) ProcAudio.OneShot(Player.Sfx, "win", 1f, 1f);
        }

        /// <summary>
        /// Called when the ending cinematic finishes; the victory fade restarts from 0.
        /// </summary>
        public void FinishEnding()
        {
            if (State != GameState.Ending) return;
            State = GameState.Victory;
            WinFade = 0f;
        }

        /// <summary>
        /// Overwrites the same CSV on every death and win, or writes to the smoke run's output
        /// folder instead. Any IO failure is logged by exception type only and never interrupts the
        /// game.
        /// </summary>
        void SaveLightReport()
        {
            try
            {
                string folder = GameSmoke.Running ? GameSmoke.OutputDirectory
                    : System.IO.Path.Combine(Application.persistentDataPath, "Reports");
                System.IO.Directory.CreateDirectory(folder);
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(folder, "last-run-light.csv"),
                    Economy.Csv(PlayTime, Hero.Life, Deaths));
            }
            catch (Exception e) { Debug.LogWarning("[SelvoVio] Could not save light report: " + e.GetType().Name); }
        }

        public void OnLampDied(Lamp l)
        {
            LampsDied++;
            // Only lamps within 7 units of the player produce a notice.
            if (Player != null && (l.BasePos - Player.transform.position).magnitude < 7f) Notify("Лампа погасла");
        }

        public void OnSurvivorWoken(Survivor s)
        {
            SurvivorsWoken++;
            Notify("Огонёк разгорелся: ещё один спасённый");
            Think("wake", "Он загорелся от моего света. Значит, я могу делиться — пока есть чем.");
        }

        public void OnSurvivorDied(Survivor s)
        {
            SurvivorsLost++;
            Notify("Огонёк погас");
        }

        public void OnEnemyKilled(Enemy e)
        {
            EnemiesKilled++;
            if (e.Kind == EnemyKind.Eater) Notify("Пожиратель рассеялся");
        }

        /// <summary>
        /// Counts lamps that are neither dead nor decoys.
        /// </summary>
        public int LampsLeft()
        {
            int n = 0;
            for (int i = 0; i < Lamp.All.Count; i++)
            {
                var l = Lamp.All[i];
                if (!l.Dead && !l.IsDecoy) n++;
            }
            return n;
        }

        public int AwakeSurvivors()
        {
            int n = 0;
            for (int i = 0; i < Survivor.All.Count; i++) if (Survivor.All[i].IsAwake) n++;
            return n;
        }

        /// <summary>
        /// Returns the first matching objective in priority order: bus countdown, stalled bus
        /// nearby, a live unsealed wall of growth nearby, the early wake hint, then directions to
        /// the station. The guide-key hint is added until the player has activated the guide.
        /// </summary>
        public string ObjectiveText()
        {
            var bus = Bus.Instance;
            if (bus != null && bus.State == Bus.Mode.Running)
            {
                // Example: FinalLeft 75.2 rounds up to 76 and is shown as 1:16; negative values
                // show 0:00.
                int left = Mathf.CeilToInt(Mathf.Max(0, bus.FinalLeft));
                return "Держи круг! До отправления: " + (left / 60) + ":" + (left % 60).ToString("00");
            }
            if (bus != null && bus.State == Bus.Mode.Idle && Player != null &&
                bus.DistanceTo(Player.transform.position) < 34f)
            {
                int p = Mathf.RoundToInt(bus.ChargeFrac * 100f);
                return "Автобус заглох. Встань в светящееся кольцо у двери и держи F: отдай ему свет (" + p + "%). Спасённые рядом помогают";
            }
            if (Player != null)
                for (int i = 0; i < Growth.All.Count; i++)
                {
                    var w = Growth.All[i];
                    if (w.Dead || w.Sealed) continue;
                    // Only the horizontal distance counts. Squared lengths are compared, so 30
                    // units becomes 900.
                    float dx = w.Center.x - Player.transform.position.x, dz = w.Center.z - Player.transform.position.z;
                    if (dx * dx + dz * dz < 30f * 30f)
                        return "Путь закрыла стена Тьмы. Выжги её светом: ЛКМ (держать)";
                }

            // Shown only while nobody has been woken and the city is less than 150 seconds old.
            if (SurvivorsWoken == 0 && CityTime < 150f) return "Найди потухших людей (красные угольки) и разбуди: подойди и держи F";
            if (!GuideWisp.PlayerActivated) return "Идите к автовокзалу: столб света над городом. G — Проводник покажет путь";
            return "Идите к автовокзалу: столб света над городом";
        }

        void Update()
        {
            float dt = Time.deltaTime;

            // Новый забег или живой город не должны наследовать нажатую паузу/замедление.
            if (restartRequested)
            {
                restartRequested = false;
                BuildWorld();
                Paused = false; Time.timeScale = 1f;
                State = GameState.Playing;
                autoGuideT = 2f;
                runDifficulty = GameDifficulty.Mode;
            }
            // The old record has to be submitted before ResetEndlessRun clears endlessSubmitted
            // and endlessSaved.
            if (newEndlessRequested)
            {
                newEndlessRequested = false;
                SubmitEndlessRecord();
                ResetEndlessRun();
                BuildWorld();
                Paused = false; Time.timeScale = 1f;
                BeginPlay();
            }
            if (nextCityRequested)
            {
                nextCityRequested = false;
                // Life and guide activation are read before BuildWorld resets the hero and the
                // guide wisp.
                float carriedLife = Hero.Life;
                bool guideActivated = GuideWisp.PlayerActivated;
                City++;
                // Новый город награждает одним возвращением к очагу
                ReturnsLeft = Mathf.Min(ReturnsLeft + 1, EndlessReturnsMax);
                // The carried life never starts a city below StartLight and is kept within 1 to
                // MaxLight. Example with a start light of 50: a carried 20 gives 50, and a carried
                // 80 stays 80.
                BuildWorld(true, Mathf.Clamp(Mathf.Max(carriedLife, GameConfig.StartLight), 1f, GameConfig.MaxLight));
                GuideWisp.KeepKnown(guideActivated);
                Paused = false; Time.timeScale = 1f;
                State = GameState.Playing;
                autoGuideT = 0f;
                Notify("Город " + City + ". Темнее прежнего. Возвращений к очагу: " + ReturnsLeft);
            }

            switch (State)
            {
                case GameState.Title:
                    if (GameInput.Down(GKey.Esc) && Menu != null) Menu.Back();
                    break;
                case GameState.Playing:
                    if (GameInput.Down(GKey.Esc))
                    {
                        // If the menu handles Esc (for example by leaving a submenu), Back returns
                        // true and the game stays paused; otherwise the game resumes.
                        if (Paused) { if (Menu == null || !Menu.Back()) SetPaused(false); }
                        else SetPaused(true);
                    }
                    if (!Paused)
                    {
                        PlayTime += dt;
                        CityTime += dt;
                        // Any change of difficulty during unpaused play marks the run as not
                        // counting for records.
                        if (GameDifficulty.Mode != runDifficulty) difficultyTouched = true;
                        Economy.Tick(PlayTime);
                        Dir.Tick(dt);
                        // Onboarding: Wisp pulses automatically so players see the light wave
                        if (autoGuideT > 0f)
                        {
                            autoGuideT -= dt;
                            if (autoGuideT <= 0f)
                            {
                                GuideWisp.TryCast(false);
                            }
                        }
                        // One-time arrival thought — a gentle nudge toward "light saves others too"
                        if (startThoughtT > 0f)
                        {
                            startThoughtT -= dt;
                            if (startThoughtT <= 0f)
                                Think("start", "Рука всё ещё светится. Почему она не гаснет?..");
                        }
                        // Triggers once life drops below 35 percent, unless the hero is already in
                        // last breath.
                        if (Hero != null && Hero.Life01 < 0.35f && !Hero.InLastBreath)
                            Think("low", "Я гасну… Свет убывает. Нужен очаг или чей-то огонь.");
                    }
                    break;
                case GameState.Dead:
                    // R starts a new endless run once the run is over; otherwise it tries to
                    // respawn.
                    if (GameInput.Down(GKey.R)) { if (RunOver) newEndlessRequested = true; else Respawn(); }
                    break;
                case GameState.Victory:
                    // Rises at 0.35 per second and reaches 1 after about 2.9 seconds.
                    WinFade = Mathf.MoveTowards(WinFade, 1f, dt * 0.35f);
                    if (GameInput.Down(GKey.R)) { if (Endless) NextCity(); else Restart(); }
                    break;
            }

            // The camcorder toggle and the brightness keys work in every state and are saved at
            // once.
            if (GameInput.Down(GKey.F2))
            {
                GameSettings.Camcorder = !GameSettings.Camcorder;
                GameSettings.Save();
            }
            if (GameInput.Down(GKey.Minus)) { GameSettings.AddBrightness(-0.1f); Notify("Яркость: " + Mathf.RoundToInt(Gfx.Brightness * 100f) + "%"); }
            if (GameInput.Down(GKey.Equals)) { GameSettings.AddBrightness(0.1f); Notify("Яркость: " + Mathf.RoundToInt(Gfx.Brightness * 100f) + "%"); }

            // Поверх режимов честно показываем, что Тьма всё равно остаётся враждебной.
            if (LowRes.Instance != null)
                LowRes.Instance.Glitch = Hero != null ? Mathf.Clamp01(Hero.DamageFlash * 1.6f) : 0f;

            UpdateDebugKeys();

            // Курсор: либо открыт в меню, либо заперт для игры
            bool lockCursor = !GameSmoke.Running
                && ((State == GameState.Playing && !Paused) || State == GameState.Intro || State == GameState.Ending);
            Cursor.lockState = lockCursor ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !lockCursor;
        }

        /// <summary>
        /// Works only in debug builds while playing. Each cheat except the overlay toggle sets
        /// Cheated, which stops the run counting for records.
        /// </summary>
        void UpdateDebugKeys()
        {
            if (!Debug.isDebugBuild) return;
            if (State != GameState.Playing) return;
            if (GameInput.Down(GKey.F1)) DebugOverlay = !DebugOverlay;
            if (GameInput.Down(GKey.F3)) { Cheated = true; Hero.SetLife(GameConfig.MaxLight, LightReason.Debug); Notify("[debug] свет полон"); }
            if (GameInput.Down(GKey.F4)) { Cheated = true; DebugNextHearth(); }
            if (GameInput.Down(GKey.F5)) { Cheated = true; DebugGoToStation(); }
            if (GameInput.Down(GKey.F6)) { Cheated = true; Enemy.Spawn(EnemyKind.Shade, Player.transform.position + Player.transform.forward * 8f); }
        }

        /// <summary>
        /// Picks the nearest hearth whose progress is more than 0.02 ahead of the hero. It then
        /// tries a road spot 2.8 units east, then west, then north of it; the north spot is used
        /// without a road check.
        /// </summary>
        void DebugNextHearth()
        {
            Lamp target = null;
            float hProgress = Dir.HeroProgress;
            for (int i = 0; i < Lamp.All.Count; i++)
            {
                var l = Lamp.All[i];
                if (!l.IsHearth) continue;
                if (l.Progress <= hProgress + 0.02f) continue;
                if (target == null || l.Progress < target.Progress) target = l;
            }
            if (target == null) { Notify("[debug] очагов дальше нет"); return; }
            Vector3 p = target.BasePos;
            Vector3 spot = new Vector3(p.x + 2.8f, 0.1f, p.z);
            if (!CityMap.IsRoad(spot.x, spot.z, false)) spot = new Vector3(p.x - 2.8f, 0.1f, p.z);
            if (!CityMap.IsRoad(spot.x, spot.z, false)) spot = new Vector3(p.x, 0.1f, p.z + 2.8f);
            Player.TeleportTo(spot, 0f);
        }

        void DebugGoToStation()
        {
            Vector3 sp = LevelBuilder.StationPos;
            Player.TeleportTo(sp, 0f);
            // Постановка не считается «разбудил»: иначе пропуск уровня выдавал бы ложную миссию.
            int n = 0;
            for (int i = 0; i < Survivor.All.Count; i++)
            {
                var off = new Vector3(Mathf.Sin(n * 1.7f) * 2.5f, 0, -2f - n * 0.5f);
                Survivor.All[i].ReviveAt(sp + off);
                n++;
            }
            Notify("[debug] вокзал, все выжившие с вами");
        }

        /// <summary>
        /// A time scale of 0 also freezes physics and anything driven by scaled deltaTime, not just
        /// the Paused checks.
        /// </summary>
        public void SetPaused(bool p)
        {
            Paused = p;
            Time.timeScale = p ? 0f : 1f;
            // Cursor handled in Update()
        }

        void OnApplicationFocus(bool focused)
        {
            // Pauses only during unpaused play, and only when the player enabled pause on focus
            // loss.
            if (!focused && GameSettings.PauseOnFocusLost && State == GameState.Playing && !Paused) SetPaused(true);
        }

        /// <summary>
        /// LateUpdate runs after every Update, so the lights pushed to the shaders use this frame's
        /// final positions.
        /// </summary>
        void LateUpdate()
        {
            // Push dynamic lights to darkness shader once per frame.
            if (Player == null || Player.Cam == null) return;
            LightField.PushToShaders(Player.Cam.transform.position, Hero);

            // Feather bar (billboard handles rotation)
            if (Bar != null && Hero != null)
            {
                Bar.SetHealth(Hero.Life);
                // Tone 2 marks danger: the hero is in last breath or life is below 25.
                Bar.SetTone(Hero.InLastBreath || Hero.Life < 25f ? 2 : 0);
            }
        }

        void OnDestroy()
        {
            // Restoring the time scale keeps a paused state from carrying over once the manager is
            // gone.
            Time.timeScale = 1f;
            if (Instance == this) Instance = null;
        }
    }
}
