using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Skald.Server;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Skald.Client
{
    /// <summary>
    /// The Skald window: a panel built by hand on the inventory's canvas and
    /// dressed with a font borrowed from the game's own text.
    ///
    /// It shows what the server says. It draws the pages it last received and
    /// asks for fresh ones each time it is opened. It only opens while a local
    /// player is in the world.
    /// </summary>
    internal static partial class SkaldWindow
    {
        private const int Width = 900;
        private const int Height = 620;

        private static GameObject _root;
        private static TMP_FontAsset _font;
        private static string _page;

        private static ScrollRect _scroll;
        private static RectTransform _content;

        private static readonly List<Button> Tabs = new List<Button>();
        private static readonly List<TextMeshProUGUI> TabLabels = new List<TextMeshProUGUI>();
        private static int _tab;

        private static readonly Color Parchment = new Color(0.88f, 0.84f, 0.76f);
        private static readonly Color Gold = new Color(0.89f, 0.70f, 0.25f);
        private static readonly Color Dim = new Color(0.55f, 0.52f, 0.48f);
        private static readonly Color Back = new Color(0.07f, 0.06f, 0.07f, 0.96f);

        /// <summary>
        /// The window's root transform, or null if it has not been built.
        /// </summary>
        public static RectTransform Root()
        {
            return _root != null ? _root.GetComponent<RectTransform>() : null;
        }

        /// <summary>
        /// Open means built and active; Close only deactivates the root, so a closed window keeps
        /// its tabs and content for the next Open.
        /// </summary>
        public static bool IsOpen => _root != null && _root.activeSelf;

        /// <summary>
        /// Destroys the window and drops every cached reference, so the next Open builds it again
        /// on whatever canvas is current.
        /// </summary>
        public static void Reset()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _font = null;
            _page = null;
            ProgressBars.Reset();
            _scroll = null;
            _content = null;
            Tabs.Clear();
            TabLabels.Clear();
        }

        public static void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        public static void Open()
        {
            try
            {
                InventoryGui gui = InventoryGui.instance;
                // No local player means the menu or the loading screen.
                if (gui == null || Player.m_localPlayer == null) return;
                if (Menu.IsVisible() || Minimap.IsOpen()) return;

                // The inventory is hidden first because Tick closes the window whenever the
                // inventory is visible.
                if (InventoryGui.IsVisible()) gui.Hide();

                if (_root == null) Build(gui);
                // Build leaves the root null when the inventory has no parent canvas, so Open
                // gives up quietly.
                if (_root == null) return;

                _root.SetActive(true);
                // Last sibling draws on top of the rest of the canvas.
                _root.transform.SetAsLastSibling();

                // Ask for a fresh panel, and draw what is already here meanwhile.
                _page = null;
                PanelClient.Request();
                Show(_tab);
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Could not open the Skald window: " + e.Message);
            }
        }

        public static void Close()
        {
            Dropdown.Close();
            if (_root != null) _root.SetActive(false);
        }

        public static void Tick()
        {
            if (!IsOpen) return;
            Player player = Player.m_localPlayer;
            // Death, the inventory, the map or the menu each take over the screen, so any of them
            // closes the window on the next tick.
            if (player == null || player.IsDead() || InventoryGui.IsVisible()
                || Minimap.IsOpen() || Menu.IsVisible())
            {
                Close();
                return;
            }
            ProgressBars.Animate(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Forget the page that was drawn and draw the current one again.
        /// </summary>
        public static void Redraw()
        {
            _page = null;
            if (IsOpen) Show(_tab);
        }

        /// <summary>
        /// The panel has changed under us. Show it; an unchanged page is not rebuilt.
        /// </summary>
        public static void Refresh()
        {
            // Unlike Redraw, the drawn page is kept, so Show rebuilds only if the new page text
            // differs.
            if (IsOpen) Show(_tab);
        }
    }
}
