// Stands in for the IDE host's GUI toolkit: gadgets hold their state and nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Windows;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

namespace SolbeTec.GUI
{
    public delegate void PostInputEvent();

    public interface IGadget { }

    public struct Colour
    {
        public uint Value;

        public Colour(uint _value) { Value = _value; }
    }

    public enum eGUIAlignmentMode
    {
        Absolute,
    }

    public struct GUIAlignmentInput
    {
        public float Value;
        public eGUIAlignmentMode Mode;

        public GUIAlignmentInput(float _value, eGUIAlignmentMode _mode)
        {
            Value = _value;
            Mode = _mode;
        }
    }

    public class WindowManager
    {
        /// <summary>
        /// Thrown by the host's loop after each input; background work reports back through it.
        /// </summary>
        public static WeakEvent<PostInputEvent> OnPostInput { get; } = new WeakEvent<PostInputEvent>();

        public List<Window> Windows { get; } = new List<Window>();
        public Window Focused { get; private set; }

        public List<IGadget> CreateLayout(string _name) => LayoutManager.CreateLayout(_name);

        public void AddWindow(Window _window, bool _modal, bool _centre = true)
        {
            Windows.Add(_window);
            _window.OnDestroyed.DoEveryTime(_g =>
            {
                Windows.Remove(_window);
                if (Focused == _window)
                    Focused = Windows.LastOrDefault();
            });
        }

        public void SetFocus(Window _window, bool _focus = true, bool _raise = false, bool _flash = false)
        {
            Focused = _window;
        }
    }
}

namespace SolbeTec.GUI.Gadgets
{
    public class GUIBase : IGadget
    {
        public string Name { get; set; }
        public object Tag { get; set; }
        public string StyleName { get; set; }
        public bool RequestDisabled { get; set; }
        public bool Deactivated { get; set; }
        public bool Destroyed { get; private set; }
        public Colour ContentColour { get; set; }
        public GUIAlignmentInput Left { get; set; }
        public GUIAlignmentInput Bottom { get; set; }
        public string ToolTipLocalisationCaption { get; set; }
        public string[] ToolTipLocalisationArguments { get; set; }
        public GUIBase Parent { get; private set; }
        public List<GUIBase> Children { get; } = new List<GUIBase>();
        public WeakEvent<Action<GUIBase>> OnDestroyed { get; } = new WeakEvent<Action<GUIBase>>();

        /// <summary>
        /// Disabled itself or inside a disabled gadget.
        /// </summary>
        public bool Disabled => RequestDisabled || (Parent?.Disabled ?? false);

        public void AddGadget(GUIBase _gadget)
        {
            _gadget.RemoveFromParent();
            _gadget.Parent = this;
            Children.Add(_gadget);
        }

        public void AddChildGadget(GUIBase _gadget, bool _fill = false) => AddGadget(_gadget);

        public void RemoveFromParent()
        {
            Parent?.Children.Remove(this);
            Parent = null;
        }

        public void Destroy()
        {
            if (Destroyed)
                return;
            Destroyed = true;
            foreach (var child in Children.ToList())
                child.Destroy();
            RemoveFromParent();
            OnDestroyed.Throw(this);
        }

        public GUIBase FindGadget(string _name, bool _recursive = true) => FindGadget<GUIBase>(_name, _recursive);

        public T FindGadget<T>(string _name, bool _recursive = true) where T : GUIBase
        {
            foreach (var child in Children)
            {
                if (child.Name == _name && child is T found)
                    return found;
                if (_recursive && child.FindGadget<T>(_name, true) is T inner)
                    return inner;
            }
            return null;
        }
    }

    public enum eWindowFlags
    {
        StayOnTop,
    }

    public class Window : GUIBase
    {
        public Window() { }

        public Window(eWindowFlags _flags) { }

        public GUIBase ClientPanel => this;
        public string[] LocaliseArgs { get; set; }

        public void Close(eWindowCloseReason _reason = eWindowCloseReason.Cancelled) => Destroy();
    }

    public class Label : GUIBase
    {
        public string Caption { get; set; }
        public string LocalisationCaption { get; set; }

        public Label() { }

        public Label(string _caption) { Caption = _caption; }
    }

    public class Button : GUIBase
    {
        public string LocalisedLabel { get; set; }
        public WeakEvent<Action> OnButtonClick { get; } = new WeakEvent<Action>();

        public void Click()
        {
            if (!Deactivated && !Disabled)
                OnButtonClick.Throw();
        }
    }

    /// <summary>
    /// Named by the plug-in's using lines; TextBox builds on it.
    /// </summary>
    public class TextEditBox : GUIBase { }

    public class TextBox : TextEditBox
    {
        public string Text { get; set; } = "";
        public bool ReadOnly { get; set; }
        public string InvalidChars { get; set; } = "";
        public WeakEvent<Action<string>> OnInputComplete { get; } = new WeakEvent<Action<string>>();

        /// <summary>
        /// What the user types replaces the text.
        /// </summary>
        public void Type(string _text)
        {
            if (ReadOnly)
                return;
            Text = new string(_text.Where(_c => !InvalidChars.Contains(_c)).ToArray());
            OnInputComplete.Throw(Text);
        }
    }

    public class SearchBar : GUIBase
    {
        public string Text { get; private set; } = "";
        public WeakEvent<Action<string>> OnSearchTextUpdated { get; } = new WeakEvent<Action<string>>();

        public void Type(string _text)
        {
            Text = _text;
            OnSearchTextUpdated.Throw(_text);
        }
    }

    public class ListBox : GUIBase
    {
        public List<GUIBase> Items { get; } = new List<GUIBase>();
        public List<GUIBase> GadgetSelections { get; } = new List<GUIBase>();
        public WeakEvent<Action<GUIBase, int>> OnGadgetSelected { get; } = new WeakEvent<Action<GUIBase, int>>();

        public void AddListItem(GUIBase _item) => Items.Add(_item);

        public void RemoveListItem(GUIBase _item)
        {
            Items.Remove(_item);
            GadgetSelections.Remove(_item);
        }

        public void RemoveAllItems()
        {
            Items.Clear();
            GadgetSelections.Clear();
        }

        public void SelectListItem(int _index)
        {
            GadgetSelections.Clear();
            GadgetSelections.Add(Items[_index]);
            OnGadgetSelected.Throw(Items[_index], _index);
        }

        public void SelectFirstItem()
        {
            if (Items.Count > 0)
                SelectListItem(0);
        }

        public void SelectByTag(IEnumerable<object> _tags)
        {
            int index = Items.FindIndex(_g => _tags.Contains(_g.Tag));
            if (index >= 0)
                SelectListItem(index);
        }
    }

    public class ComboBox : GUIBase
    {
        public ListBox SelectionListBox { get; } = new ListBox();
        public WeakEvent<Action<GUIBase>> OnSelectionChange { get; } = new WeakEvent<Action<GUIBase>>();

        public ComboBox()
        {
            SelectionListBox.OnGadgetSelected.DoEveryTime((_g, _index) => OnSelectionChange.Throw(_g));
        }

        public void AddItem(GUIBase _item) => SelectionListBox.AddListItem(_item);

        public void RemoveAllItems(bool _notify = true) => SelectionListBox.RemoveAllItems();
    }

    public class Grid : GUIBase
    {
        /// <summary>
        /// One entry a row; a layout sets how many with its rows attribute.
        /// </summary>
        public GridLayout[] GridRowLayout { get; set; } = new GridLayout[0];
    }

    public class Image : GUIBase
    {
        public ImageRef Frame { get; private set; }

        public void SetFrame(ImageRef _image) { Frame = _image; }
    }
}

namespace SolbeTec.GUI.Gadgets.Inspector
{
    /// <summary>
    /// A list of data items, one gadget an item, each tagged with its item.
    /// </summary>
    public abstract class DataListBox<T> : GUIBase where T : class
    {
        private List<T> m_sourceList;

        public event Action<List<T>> OnSelectionChanged;

        public List<T> SourceList
        {
            get => m_sourceList;
            set
            {
                m_sourceList = value;
                RequestRefresh();
            }
        }

        protected abstract int RowHeight();
        protected abstract IEnumerable<T> SortFilterItems(IEnumerable<T> _in);
        protected abstract GUIBase CreateItemGadget(T _item);
        protected abstract void InitItemGadget(GUIBase _gadget, T _item);

        public void RequestRefresh()
        {
            foreach (var child in Children.ToList())
                child.Destroy();
            foreach (var item in SortFilterItems(m_sourceList ?? new List<T>()).ToList())
            {
                var gadget = CreateItemGadget(item);
                gadget.Tag = item;
                AddGadget(gadget);
                InitItemGadget(gadget, item);
            }
        }

        public void RequestUpdateGadgets()
        {
            foreach (var child in Children)
                InitItemGadget(child, (T)child.Tag);
        }

        public void SelectItem(int _index)
        {
            OnSelectionChanged?.Invoke(new List<T> { (T)Children[_index].Tag });
        }
    }
}

namespace SolbeTec.GUI.Gadgets.Windows
{
    public enum eWindowCloseReason
    {
        Cancelled,
    }
}

// Named by a using line and holding nothing called, like those at the end of Utils.cs.
namespace SolbeTec.GUI.Styles { internal static class NamespaceMarker { } }
