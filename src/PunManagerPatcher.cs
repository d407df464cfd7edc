/*
 * After PunManager starts, adds a TeamHandler component to its GameObject, once per Start call.
 */
using HarmonyLib;
using UnityEngine;

namespace RepoVersus
{
    [HarmonyPatch(typeof(PunManager))]
    class PunManagerPatcher
    {
        [HarmonyPostfix, HarmonyPatch("Start")]
        public static void startPost()
        {
            PunManager.instance.gameObject.AddComponent<TeamHandler>();
        }
    }
}
