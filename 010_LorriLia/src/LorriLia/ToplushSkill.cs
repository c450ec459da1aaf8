/*
 * When the toy is stunned, the host sends a scream skill event; each peer that receives it plays
 * the scream through a SkillsAVoice, unless the toy is dead. Reset and death stop the voice.
 * Attach must run before Reset, which uses the voice it creates.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LorriLia
{
    internal sealed class ToplushSkill : ToyZombieSkill
    {
        private const byte ScreamEvent = 1;
        private const string ScreamSound = "tz.toplushscream";

        private SkillsAVoice _voice;

        public override void Attach(ToyZombieAI toy)
        {
            base.Attach(toy);
            _voice = new SkillsAVoice(toy, "ToplushScream");
        }

        public override void Reset()
        {
            _voice.Stop();
        }

        public override void OnStunned(PlayerControllerB by)
        {
            // The value and vector carry nothing; only the event id is read on receipt.
            Toy.HostSendSkillEvent(ScreamEvent, 0, default(Vector3));
        }

        public override void OnStateChanged(ToyState previous, ToyState current)
        {
            if (current == ToyState.Dead)
            {
                _voice.Stop();
            }
        }

        public override void OnSkillEvent(byte id, int value, Vector3 vector)
        {
            if (id == ScreamEvent && !Toy.IsDead)
            {
                _voice.Play(ScreamSound);
            }
        }
    }
}
