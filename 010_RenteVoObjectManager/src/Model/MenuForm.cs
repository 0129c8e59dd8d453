/*
 * COM-visible model of a menu and its hotkeys that serializes itself to JSON with Newtonsoft.Json,
 * so a COM caller can fetch the whole model as one string.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RenteVo.ObjectManager.Model
{
    [ComVisible(true)]
    public class HotkeyInfo
    {
        public string Action { get; set; }
        public string Modifier { get; set; }
        public string Key { get; set; }
    }

    [ComVisible(true)]
    public class Form
    {
        public List<Menu > Menu { get; set; }
        public List<HotkeyInfo> Hotkeys { get; set; }

        /// <summary>
        /// Both lists are created here, so GetModelJson writes empty arrays rather than null when
        /// nothing was added.
        /// </summary>
        public Form()
        {
            Menu = new List<Menu>();
            Hotkeys = new List<HotkeyInfo>();
        }

        /// <summary>
        /// Uses default serializer settings, so the JSON property names match the C# names (Menu,
        /// Hotkeys, Title and so on).
        /// </summary>
        public string GetModelJson() { return JsonConvert.SerializeObject(this); }
    }
    [ComVisible(true)]
    public class Menu
    {
        public string Title { get; set; }
        public string ActionName { get; set; }
        public bool MultipleSelection { get; set; }
    }
}
