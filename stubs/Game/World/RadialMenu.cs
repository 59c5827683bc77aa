// Stand-ins for the game's radial (wheel) menu in Valheim.UI: RadialBase (the wheel),
// RadialMenuElement and GroupElement (its entries), IRadialConfig (what fills a wheel),
// ValheimRadialConfig (the game's own wheel contents) and RadialData (the element prefabs).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI
{
    public interface IRadialConfig
    {
        string LocalizedName { get; }

        Sprite Sprite { get; }

        void InitRadialConfig(RadialBase radial);
    }

    public class RadialMenuElement : MonoBehaviour
    {
        public Image m_icon;

        public string Name { get; set; } = "";

        public string Description { get; set; } = "";

        public Image Icon => m_icon;

        public Func<bool> Interact { get; set; }

        public Func<bool> CloseOnInteract { get; set; }
    }

    public class GroupElement : RadialMenuElement
    {
        public IRadialConfig m_config;
        public IRadialConfig m_backConfig;
        public RadialBase m_radial;

        public void Init(IRadialConfig config, IRadialConfig backConfig, RadialBase radial)
        {
            m_config = config;
            m_backConfig = backConfig;
            m_radial = radial;
            Name = config?.LocalizedName ?? "";
            if (m_icon != null) m_icon.sprite = config?.Sprite;
            Interact = delegate
            {
                m_radial?.Open(m_config, m_backConfig);
                return true;
            };
            CloseOnInteract = delegate { return false; };
        }
    }

    public class RadialBase : MonoBehaviour
    {
        public List<RadialMenuElement> m_elements = new List<RadialMenuElement>();
        public IRadialConfig m_config;
        public IRadialConfig m_backConfig;
        public bool m_isOpen;
        public bool m_queuedClose;
        public bool CanOpen = true;

        public bool IsOpen => m_isOpen;

        public void Open(IRadialConfig config, IRadialConfig backConfig = null)
        {
            m_config = config;
            m_backConfig = backConfig;
            m_isOpen = true;
            m_queuedClose = false;
            config?.InitRadialConfig(this);
        }

        /// <summary>The wheel's entries, placed under it (those of the last wheel go).</summary>
        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            ClearElements();
            m_elements = elements ?? new List<RadialMenuElement>();
            foreach (RadialMenuElement e in m_elements) if (e != null) e.transform.SetParent(transform, false);
        }

        private void ClearElements()
        {
            foreach (RadialMenuElement e in m_elements) if (e != null) Destroy(e.gameObject);
            m_elements = new List<RadialMenuElement>();
        }

        public void QueuedClose()
        {
            m_queuedClose = true;
            Close();
        }

        public void Close()
        {
            m_isOpen = false;
            ClearElements();
        }
    }

    public class ValheimRadialConfig : ScriptableObject, IRadialConfig
    {
        public string m_name = "";
        public Sprite m_icon;

        public string LocalizedName => Localization.instance.Localize(m_name);

        public Sprite Sprite => m_icon;

        public void InitRadialConfig(RadialBase radial)
        {
            var elements = new List<RadialMenuElement>();
            AddHotbarGroup(radial, elements);
            radial.ConstructRadial(elements);
        }

        public void AddHotbarGroup(RadialBase radial, List<RadialMenuElement> elements)
        {
        }
    }

    public class RadialData : ScriptableObject
    {
        private static RadialData s_instance;

        public RadialMenuElement EmoteElement;
        public GroupElement GroupElement;

        public static RadialData SO => s_instance ?? (s_instance = CreateInstance<RadialData>());
    }
}
