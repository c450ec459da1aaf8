/*
 * Contract a possession-lock teardown host fulfils: getters report the attached player,
 * local-victim status, HUD state, victim death and ship departure, and the void members carry out
 * hiding or revealing the HUD, releasing loop, scene, input and voice, logging or reporting
 * refusal, and disabling or destroying itself.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace PriveZa.AI
{
    internal interface IPossessionLockTeardownHost
    {
        bool HasPlayer { get; }
        bool IsLocalVictim { get; }
        bool HudAvailable { get; }
        bool HudHidden { get; }
        bool VictimDead { get; }
        bool ShipLeaving { get; }

        void HideHud();
        void RevealHud();
        void LogHudHandBack();
        void StopPossessionLoop();
        void ReleaseSceneVisuals();
        void ReleaseSceneState();
        void ReleaseHumanInput();
        void EndPossessedVoice(bool localVictim);
        void StandBodyDown(bool humanControls);
        void LogRefusal();
        void DisableSelf();
        void DestroySelf();
        void ReportRefusal();
    }
}
