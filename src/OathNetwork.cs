/*
 * Reroutes melee hits by the local player wearing the set into a custom RPC tagged with a
 * per-swing token. The attack patch sets the thread-static current swing, and the damage patch
 * sends eligible hits to the target's owner instead of applying them. The owner checks that the
 * sender owns the attacker's object, then applies the damage through RPC_Damage while a
 * thread-static receipt is active; the ApplyDamage patch marks that receipt when health drops. A
 * damaging hit sends a refund RPC back to the attacker, who accepts each token once, only from
 * peers the hit went to, and grants at most 5 eitr per 4 seconds.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GeorgianArmorSet
{
    public class OathNetwork : MonoBehaviour
    {
        /// <summary>
        /// Both RPCs are registered on every character's view in Setup, so sender and receiver must
        /// use the same names.
        /// </summary>
        const string HitRpc="SGC_MountainMelee"; const string RefundRpc="SGC_MountainRefund";
        Character character; ZNetView view; Player player; int nextToken; float nextRefund;
        /// <summary>
        /// Set by AttackScope for the span of one DoMeleeAttack or DoAreaAttack call and read by
        /// SendHit within it.
        /// </summary>
        [ThreadStatic] static Swing current;
        /// <summary>
        /// Active only while ReceiveHit runs RPC_Damage, so ConfirmHit marks damage for that one
        /// delivered hit.
        /// </summary>
        [ThreadStatic] static Receipt receipt;
        /// <summary>
        /// Tokens issued by this attacker, each with its expiry time, whether it was refunded, and
        /// the owners its hits were sent to.
        /// </summary>
        readonly Dictionary<int,Pending> pending=new Dictionary<int,Pending>();
        /// <summary>
        /// Maps an Attack to its swing so that several melee or area calls within one attack share
        /// one token.
        /// </summary>
        static readonly ConditionalWeakTable<Attack,Swing> swings=new ConditionalWeakTable<Attack,Swing>();
        static readonly MethodInfo rpcDamage=AccessTools.Method(typeof(Character),"RPC_Damage");
        static ZNetView View(Character c)=>Traverse.Create(c).Field("m_nview").GetValue<ZNetView>();
        /// <summary>
        /// Must run before any hit or refund RPC can reach this component; the Register patch calls
        /// it once per character.
        /// </summary>
        public void Setup(Character c,ZNetView v){character=c;view=v;player=c as Player;v.Register<ZPackage>(HitRpc,ReceiveHit);v.Register<int>(RefundRpc,ReceiveRefund);}
        /// <summary>
        /// Compares enum names, so a skill such as Bows, which is not in this list, is not melee.
        /// </summary>
        public static bool MeleeSkill(Skills.SkillType skill)=>new[]{"Swords","Knives","Clubs","Polearms","Spears","Axes","Unarmed","Pickaxes"}.Contains(skill.ToString());
        public static bool Eligible(Character target,Player attacker,HitData hit)=>target&&attacker&&!target.IsPlayer()&&!target.IsTamed()&&BaseAI.IsEnemy(attacker,target)&&!hit.m_ranged&&MeleeSkill(hit.m_skill);
        Swing Begin(Attack attack)
        {
            // Expired tokens are purged before a new one is issued; ToArray snapshots the keys
            // because removing entries while enumerating would throw.
            if(swings.TryGetValue(attack,out var swing))return swing;
            foreach(int key in pending.Where(k=>k.Value.until<Time.time).Select(k=>k.Key).ToArray())pending.Remove(key);
            int token=++nextToken;
            // The token can be refunded only within 15 seconds of the swing starting.
            pending[token]=new Pending{until=Time.time+15f};
            swing=new Swing{source=this,token=token};swings.Add(attack,swing);return swing;
        }
        void Send(Character target,HitData hit,Swing swing)
        {
            var targetView=View(target);
            // If the token has already been purged, the hit is still sent but no owner is
            // recorded, so any refund for it is rejected.
            if(pending.TryGetValue(swing.token,out var entry))entry.owners.Add(targetView.GetZDO().GetOwner());
            // The weak spot index is resolved here from the hit collider and written into the hit
            // before it is serialized.
            hit.m_weakSpot=(short)AccessTools.Method(typeof(Character),"FindWeakSpotIndex").Invoke(target,new object[]{hit.m_hitCollider});
            // Layout is the token followed by the serialized HitData; ReceiveHit reads them in the
            // same order.
            var package=new ZPackage();package.Write(swing.token);hit.Serialize(ref package);
            targetView.InvokeRPC(HitRpc,package);
        }
        void ReceiveHit(long sender,ZPackage package)
        {
            if(!view.IsOwner())return;
            int token=package.ReadInt();
            var hit=new HitData();hit.Deserialize(ref package);
            var attacker=hit.GetAttacker() as Player;
            var attackerView=attacker?View(attacker):null;
            var previous=receipt;
            var entry=new Receipt{victim=character,attacker=attacker,token=token};
            // Damage is applied either way, but only a trusted hit gets a receipt, so only such a
            // hit can produce a refund.
            bool trusted=attackerView&&attackerView.IsValid()&&attackerView.GetZDO().GetOwner()==sender&&Eligible(character,attacker,hit);
            receipt=trusted?entry:null;
            // The previous receipt is restored in finally, so a nested or throwing call cannot
            // leave this one active.
            try{rpcDamage.Invoke(character,new object[]{sender,hit});}finally{receipt=previous;}
            if(entry.damaged&&attackerView&&attackerView.IsValid())attackerView.InvokeRPC(RefundRpc,token);
        }
        void ReceiveRefund(long sender,int token)
        {
            // Rejects unknown, spent or expired tokens and any sender that was not an owner the
            // hit was sent to.
            if(!player||!view.IsOwner()||!pending.TryGetValue(token,out var entry)||entry.consumed||entry.until<Time.time||!entry.owners.Contains(sender))return;
            // The token is spent before the set and cooldown checks, so a refund refused by those
            // checks cannot be retried.
            entry.consumed=true;
            if(!MountainGuardian.HasSet(player)||Time.time<nextRefund||player.GetMaxEitr()<=0f)return;
            nextRefund=Time.time+4f;
            // Fills at most 5 up to the maximum: with max 100 and current 97 it adds 3, and with
            // current 50 it adds 5.
            player.AddEitr(Mathf.Min(5f,Mathf.Max(0f,player.GetMaxEitr()-player.GetEitr())));
        }
        class Pending{public float until;public bool consumed;public HashSet<long> owners=new HashSet<long>();}
        public class Swing{public OathNetwork source;public int token;}
        class Receipt{public Character victim;public Character attacker;public int token;public bool damaged;}
        [HarmonyPatch(typeof(Character),"Awake")]
        class Register
        {
            /// <summary>
            /// Adds the component once to each character whose view is valid after Awake.
            /// </summary>
            static void Postfix(Character __instance)
            {
                var v=View(__instance);
                if(v&&v.IsValid()&&!__instance.GetComponent<OathNetwork>())__instance.gameObject.AddComponent<OathNetwork>().Setup(__instance,v);
            }
        }
        [HarmonyPatch]
        class AttackScope
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Attack),"DoMeleeAttack");
                yield return AccessTools.Method(typeof(Attack),"DoAreaAttack");
            }
            static void Prefix(Attack __instance,out Swing __state)
            {
                // The outer value is saved in __state and current is cleared, so an attack that
                // doesn't qualify cannot inherit a swing; Finalizer restores it even when the
                // attack throws.
                __state=current;current=null;
                var attacker=Traverse.Create(__instance).Field("m_character").GetValue<Humanoid>() as Player;
                var weapon=Traverse.Create(__instance).Field("m_weapon").GetValue<ItemDrop.ItemData>();
                if(!attacker||attacker!=Player.m_localPlayer||!MountainGuardian.HasSet(attacker)||weapon==null||!MeleeSkill(weapon.m_shared.m_skillType))return;
                var network=attacker.GetComponent<OathNetwork>();
                if(network)current=network.Begin(__instance);
            }
            static Exception Finalizer(Exception __exception,Swing __state){current=__state;return __exception;}
        }
        [HarmonyPatch(typeof(Attack),"Start")]
        class NewAttack{static void Prefix(Attack __instance){swings.Remove(__instance);}}
        [HarmonyPatch(typeof(Character),"Damage")]
        class SendHit
        {
            /// <summary>
            /// Runs after other prefixes; returning false skips vanilla Damage because the hit
            /// travels by RPC instead, and an invalid target view falls back to the vanilla path.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static bool Prefix(Character __instance,HitData hit)
            {
                if(current==null||!Eligible(__instance,current.source.player,hit))return true;
                var targetView=View(__instance);
                if(!targetView||!targetView.IsValid())return true;
                current.source.Send(__instance,hit,current);return false;
            }
        }
        [HarmonyPatch(typeof(Character),"ApplyDamage")]
        class ConfirmHit
        {
            /// <summary>
            /// Health is recorded before damage; -1 means this call is not tracked, and a victim
            /// already at 0 is also ignored by the check in Postfix.
            /// </summary>
            static void Prefix(Character __instance,out float __state){__state=receipt!=null&&receipt.victim==__instance?__instance.GetHealth():-1f;}
            static void Postfix(Character __instance,float __state){if(__state>0f&&receipt!=null&&receipt.victim==__instance&&__instance.GetHealth()<__state)receipt.damaged=true;}
        }
    }
}
