// Stands in for the IDE host's layouts: each is an XML file in Layouts/ beside the program, whose
// element names are gadget types and whose name attributes name the gadgets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.GUI.Layout
{
    public enum eGridLayoutMode
    {
        Absolute,
        Fill,
    }

    public struct GridLayout
    {
        public float Size;
        public eGridLayoutMode Mode;

        public GridLayout(float _size, eGridLayoutMode _mode, bool _scaled)
        {
            Size = _size;
            Mode = _mode;
        }
    }

    public static class GUILayout
    {
        public static float DPIPixelToScreenConversion { get; set; } = 1f;
    }

    public static class LayoutManager
    {
        public static string RetrieveLayoutID(string _name) => _name;

        public static List<IGadget> CreateLayout(string _name) => new List<IGadget> { Create(Load(_name)) };

        /// <summary>
        /// Puts the layout's gadgets into the given one.
        /// </summary>
        public static void AddLayout(GUIBase _parent, string _id)
        {
            foreach (var element in Load(_id).Elements())
                _parent.AddGadget(Create(element));
        }

        private static XElement Load(string _name) => XElement.Load(Path.Combine(AppContext.BaseDirectory, "Layouts", _name + ".xml"));

        private static GUIBase Create(XElement _element)
        {
            var type = typeof(GUIBase).Assembly.GetTypes().First(_t => _t.Name == _element.Name.LocalName && typeof(GUIBase).IsAssignableFrom(_t));
            var gadget = (GUIBase)Activator.CreateInstance(type);
            gadget.Name = (string)_element.Attribute("name");
            if (gadget is Grid grid && _element.Attribute("rows") is XAttribute rows)
                grid.GridRowLayout = Enumerable.Repeat(new GridLayout(0f, eGridLayoutMode.Fill, false), (int)rows).ToArray();
            foreach (var child in _element.Elements())
                gadget.AddGadget(Create(child));
            return gadget;
        }
    }
}
