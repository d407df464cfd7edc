/*
 * Manages an on-screen toast line made by cloning the HUD's HealthMax text, together with small
 * menu tweaks. A Harmony postfix on HealthUI.Start builds the toast. SetToast relays text from the
 * master client to the others through the newToast RPC and remembers the persistent message. The
 * timed overload falls back to that persistent message when its time runs out.
 */
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoVersus
{
    internal static class UIManager
    {

        // Toast
        private static TextMeshProUGUI toastText;

        /// <summary>
        /// Does nothing while a toast object is alive. A destroyed Unity object compares equal to
        /// null, so a new HUD gets a fresh clone.
        /// </summary>
        internal static void SetupToast()
        {
            if (toastText != null)
            {
                return;
            }

            // Clones the HealthMax text so the toast keeps the HUD's font and style. It is placed
            // under that object's grandparent at a fixed position, in yellow, with line spacing
            // -50.
            GameObject healthMax = HealthUI.instance.transform.Find("HealthMax").gameObject;
            GameObject clone = UnityEngine.Object.Instantiate(healthMax);
            clone.transform.parent = healthMax.transform.parent.parent;
            clone.transform.position = new Vector2(590, 315);
            toastText = clone.GetComponent<TextMeshProUGUI>();
            toastText.color = Color.yellow;
            toastText.lineSpacing = -50;
            // Shows the latest persistent toast, so a message set before the HUD existed still
            // appears.
            toastText.text = RepoVersus.newestToast;
        }

        /// <summary>
        /// Persistent toast: it becomes RepoVersus.newestToast, which timed toasts fall back to.
        /// </summary>
        internal static void SetToast(string text)
        {
            // Only the master client relays, so RPC receivers update locally without echoing the
            // text back.
            if (SemiFunc.IsMasterClient())
            {
                PunManager.instance.photonView.RPC("newToast", Photon.Pun.RpcTarget.Others, text);
            }
            if (toastText != null) toastText.text = text;
            RepoVersus.newestToast = text;
        }

        /// <summary>
        /// Hides the image named "RawImage (3)" under the slider's "SliderBG" child.
        /// </summary>
        internal static void removeSliderBackground(REPOSlider slider)
        {
            slider.gameObject.transform.Find("SliderBG").Find("RawImage (3)").gameObject.SetActive(false);
        }

        /// <summary>
        /// Temporary toast that does not change newestToast. After the given number of seconds it
        /// restores the persistent text.
        /// </summary>
        internal static IEnumerator SetToast(string text, int seconds)
        {
            if (SemiFunc.IsMasterClient())
            {
                PunManager.instance.photonView.RPC("newToast", Photon.Pun.RpcTarget.Others, text, seconds);
            }
            if (toastText != null) toastText.text = text;
            yield return new WaitForSeconds(seconds);
            // Restores only if nothing else has replaced the text in the meantime. For example, if
            // a 5-second "A" is replaced by a persistent "B" at 2 seconds, "B" stays.
            if (toastText != null && toastText.text == text)
            {
                toastText.text = RepoVersus.newestToast;
            }
        }

        /// <summary>
        /// Postfix on HealthUI.Start, so the toast is built whenever the health HUD starts.
        /// </summary>
        [HarmonyPatch(typeof(HealthUI))]
        private class HealthUIPatch
        {
            [HarmonyPatch("Start")]
            [HarmonyPostfix]
            private static void CloneHealthUI()
            {
                SetupToast();
            }
        }
    }
}
