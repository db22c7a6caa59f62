// Stand-in for the game's (RoR2) run flow and damage sites: the run, its stages, boss groups, the
// teleporter and the results screen with their events; the console that finds [ConCommand]
// methods; and each method the plug-in patches. Those stand for item effects, orbs and blasts the
// stand-in does not model: each deals the hit it is handed, so the damage lands inside the method.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class RoR2Application
    {
        public static bool isModded;
    }

    public class RunReport { }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, RunReport> onClientGameOverGlobal;

        public int stageClearCount;
        private float _startTime;

        private void Awake()
        {
            instance = this;
            _startTime = Time.time;
            onRunStartGlobal?.Invoke(this);
        }

        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Counts every second since this run's Awake, with no pause. The game's run stopwatch is
        /// paused at times, such as in the Bazaar, so the two can differ.
        /// </summary>
        public float GetRunStopwatch() => Time.time - _startTime;

        /// <summary>The run is lost or won: the results screen comes up on every client.</summary>
        public void OnClientGameOver(RunReport runReport) => onClientGameOverGlobal?.Invoke(this, runReport);
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance;
        public static event Action<Stage> onServerStageBegin;

        public SceneDef sceneDef;

        private void Awake() => instance = this;

        private void Start()
        {
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public class BossGroup : MonoBehaviour
    {
        public static event Action<BossGroup> onBossGroupStartServer;
        public static event Action<BossGroup> onBossGroupDefeatedServer;

        private void Start()
        {
            if (NetworkServer.active) onBossGroupStartServer?.Invoke(this);
        }

        public void OnDefeatedServer() => onBossGroupDefeatedServer?.Invoke(this);
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance;

        public bool isCharging;

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public class GameOverController : MonoBehaviour
    {
        public static GameOverController instance;

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static event Action<DamageReport> onServerDamageDealt;

        public static void ServerDamageDealt(DamageReport damageReport) => onServerDamageDealt?.Invoke(damageReport);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnHitAllProcess(DamageInfo damageInfo, HealthComponent victim) => victim.TakeDamage(damageInfo);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnCharacterDeath(DamageInfo damageInfo, HealthComponent victim) => victim.TakeDamage(damageInfo);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ProcIgniteOnKill(DamageInfo damageInfo, HealthComponent victim) => victim.TakeDamage(damageInfo);
    }

    /// <summary>A blast that goes off when its timer runs out, with no inflictor of its own.</summary>
    public class DelayBlast : MonoBehaviour
    {
        public GameObject attacker;
        public HealthComponent victim;
        public float baseDamage;
        public bool crit;
        public float procCoefficient = 1f;
        public DamageColorIndex damageColorIndex = DamageColorIndex.Item;
        public DamageTypeCombo damageType = DamageType.AOE;
        public float maxTimer;
        private float _timer;

        private void FixedUpdate()
        {
            _timer += Time.deltaTime;
            if (_timer >= maxTimer) Detonate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Detonate()
        {
            var damageInfo = new DamageInfo
            {
                attacker = attacker, inflictor = null, damage = baseDamage, crit = crit,
                procCoefficient = procCoefficient, damageColorIndex = damageColorIndex, damageType = damageType,
            };
            // Only the one victim is hit. The game's DelayBlast instead sets off a blast attack
            // over a radius around its own position, so it can hit any number of bodies or none.
            if (victim != null) victim.TakeDamage(damageInfo);
            Destroy(gameObject);
        }
    }

    public class RigidbodyMotor : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(DamageInfo damageInfo, HealthComponent victim) => victim.TakeDamage(damageInfo);
    }

    public class NanoBugDebuffController : MonoBehaviour
    {
        public class NanoBugOrb
        {
            public DamageInfo damageInfo;
            public HealthComponent target;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void OnArrival() => target.TakeDamage(damageInfo);
        }
    }

    public class MeteorStormController : MonoBehaviour { }

    public class MimicController : MonoBehaviour { }

    /// <summary>The brand a player's item puts on a victim, naming who marked it.</summary>
    public class MalignantAttractionMarker : MonoBehaviour
    {
        public TeamIndex attackerTeamIndex = TeamIndex.None;
        public CharacterMaster attackerMaster;
    }

    public class BlastAttack { }

    public class OverlapAttack { }

    public class BulletAttack { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText;
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public string commandName;

        public int Count => userArgs?.Count ?? 0;
        public string this[int i] => userArgs[i];
    }

    /// <summary>The game's console: a command runs the static [ConCommand] method of that name,
    /// looked up in every loaded assembly.</summary>
    public class Console
    {
        public static readonly Console instance = new Console();

        public void SubmitCmd(NetworkUser sender, string cmd)
        {
            string[] words = cmd.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        ConCommandAttribute attribute;
                        try { attribute = method.GetCustomAttribute<ConCommandAttribute>(); }
                        catch (TypeLoadException) { continue; }   // an attribute of an assembly that cannot load
                        if (attribute == null || !string.Equals(attribute.commandName, words[0], StringComparison.OrdinalIgnoreCase)) continue;
                        var args = new ConCommandArgs { commandName = attribute.commandName, userArgs = words.Skip(1).ToList() };
                        method.Invoke(null, new object[] { args });
                        return;
                    }
            }
            Debug.Log("Command \"" + words[0] + "\" not found.");
        }
    }

    public static class NetworkClientExtensions
    {
        /// <summary>Binds the handler whether or not one is bound already.</summary>
        public static void RegisterHandlerSafe(this NetworkClient client, short msgType, NetworkMessageDelegate handler)
            => client.RegisterHandler(msgType, handler);
    }
}

namespace RoR2.Orbs
{
    public class VileCenserTendrilOrb
    {
        public DamageInfo damageInfo;
        public HealthComponent target;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnArrival() => target.TakeDamage(damageInfo);
    }
}

namespace RoR2.Items
{
    public class BaseItemBodyBehavior : MonoBehaviour
    {
        public CharacterBody body;
    }

    /// <summary>Deals its pending hit on the next physics tick.</summary>
    public class VileCenserDamageController : MonoBehaviour
    {
        public DamageInfo damageInfo;
        public HealthComponent target;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            if (damageInfo == null || target == null) return;
            DamageInfo pending = damageInfo;
            damageInfo = null;
            target.TakeDamage(pending);
        }
    }

    public class JumpDamageStrikeBodyBehavior : BaseItemBodyBehavior
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DischargeEffects(DamageInfo damageInfo, HealthComponent victim) => victim.TakeDamage(damageInfo);
    }

    public class BigmanController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryTriggerLandingBlast(DamageInfo damageInfo, HealthComponent victim) => victim.TakeDamage(damageInfo);
    }

    /// <summary>Reads its body's master every physics tick, so it throws once either is gone.</summary>
    public class VoidMegaCrabItemBehavior : BaseItemBodyBehavior
    {
        public int ticks;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            Inventory inventory = body.master.inventory;
            if (inventory != null) ticks++;
        }
    }
}

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> List = new List<HUD>();
        public static readonly System.Collections.ObjectModel.ReadOnlyCollection<HUD> readOnlyInstanceList = List.AsReadOnly();

        public GameObject mainContainer;
        public Canvas mainContainerCanvas;
        public LocalUser localUserViewer;

        private void Awake() => List.Add(this);
        private void OnDestroy() => List.Remove(this);
    }

    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI
    {
        public static TMPro.TMP_FontAsset defaultLanguageFont;
    }

    public class ObjectivePanelController : MonoBehaviour { }

    public class RunTimerUIController : MonoBehaviour { }
}
