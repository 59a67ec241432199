using System;
using System.Collections.Generic;
using UnityEngine;

namespace Skald.Client
{
    /// <summary>
    /// The client's side of the panel: the key that opens the window, asking the server for the
    /// pages, and holding the last pages it sent. The server writes every word; this only keeps
    /// them until the window draws them.
    /// </summary>
    internal static class PanelClient
    {
        private static readonly List<KeyValuePair<string, string>> Pages = new List<KeyValuePair<string, string>>();
        // Seconds until a requested refresh; below zero when none is waiting.
        private static float _refreshIn = -1f;

        public static void Tick(float dt)
        {
            if (SkaldConfig.PanelKey.Value.IsDown()) SkaldWindow.Toggle();
            if (_refreshIn >= 0f)
            {
                _refreshIn -= dt;
                if (_refreshIn < 0f)
                {
                    Request();
                    SkaldWindow.Redraw();
                }
            }
            SkaldWindow.Tick();
        }

        public static void Reset()
        {
            Pages.Clear();
            _refreshIn = -1f;
            SkaldWindow.Reset();
        }

        /// <summary>The pages, topic and body, in the order the server gave them.</summary>
        public static List<KeyValuePair<string, string>> Entries()
        {
            return Pages;
        }

        /// <summary>Asks the server for fresh pages; they are drawn when they arrive.</summary>
        public static void Request()
        {
            // Without the handshake there may be no Skald on the server to answer.
            if (!ClientReporter.Acked || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(Net.Protocol.Version);
            ZRoutedRpc.instance.InvokeRoutedRPC(Net.Protocol.RpcPanel, pkg);
        }

        /// <summary>Asks again after a moment, and redraws then, so a change the server just made shows.</summary>
        public static void Refresh(float delay)
        {
            _refreshIn = Mathf.Max(0f, delay);
        }

        public static void OnPanel(long sender, ZPackage pkg)
        {
            try
            {
                // Only the server writes pages; anyone else claiming to is ignored.
                if (!Net.SenderGuard.FromServer(sender)) return;
                if (pkg.ReadInt() != Net.Protocol.Version) return;
                int count = pkg.ReadInt();
                var pages = new List<KeyValuePair<string, string>>();
                for (int i = 0; i < count; i++) pages.Add(new KeyValuePair<string, string>(pkg.ReadString(), pkg.ReadString()));
                Pages.Clear();
                Pages.AddRange(pages);
                SkaldWindow.Refresh();
            }
            catch (Exception e) { SkaldPlugin.Log.LogWarning("Could not read the Skald panel: " + e.Message); }
        }
    }
}
