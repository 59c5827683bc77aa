using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ValheimMMO.Core;
using ValheimMMO.Social;
using Object = UnityEngine.Object;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The main menu's extras. The merch store button opens the Discord invite, three links
    /// (the website, the donation page and the support tickets) are added beside the changelog
    /// button, the menu music is replaced and the patch notes are shown in the changelog.
    ///
    /// The links are Instantiated from the changelog button, so they keep its look, and the
    /// label and the listener are swapped on the copy.
    /// </summary>
    [HarmonyPatch]
    public static class MenuExtras
    {
        public const string Website = "https://mmo-portal.example";
        public const string Tickets = "https://mmo-portal.example/help";
        public const string Donate = "https://mmo-portal.example/donate";

        static ConfigEntry<bool> _discordOn;
        static ConfigEntry<bool> _notesOn;
        static ConfigEntry<string> _invite;

        /// <summary>Set once the merch button is showing the join-Discord link.</summary>
        public static bool DiscordButtonDone;

        /// <summary>Set once the patch notes are in the changelog window.</summary>
        public static bool NotesShown;

        /// <summary>How many release notes were found.</summary>
        public static int NotesVersions;

        public static void Bind(ConfigFile config)
        {
            _discordOn = config.Bind("UI", "MenuDiscordButton", true,
                "The main menu's merch store button opens the ValheimMMO Discord instead");
            _invite = config.Bind("UI", "DiscordInvite", "https://discord.gg/examplecode",
                "The Discord invite the menu button opens (discord.gg links only)");
            _notesOn = config.Bind("UI", "MenuPatchNotes", true,
                "Show the ValheimMMO patch notes at the top of the main menu's changelog");
            BindMusic(config);
        }

        /// <summary>Whether the merch button opens the Discord invite.</summary>
        public static bool DiscordButtonOn => _discordOn == null || _discordOn.Value;

        public static string InviteUrl
            => _invite != null && Invite.IsMatch(_invite.Value.Trim())
                ? _invite.Value.Trim() : "https://discord.gg/examplecode";

        /// <summary>
        /// Invite codes are 2 to 32 letters, digits or hyphens, after discord.gg/ or
        /// discord.com/invite/.
        /// </summary>
        static readonly Regex Invite = new Regex(@"^https://(discord\.gg|discord\.com/invite)/[A-Za-z0-9-]{2,32}$");

        // The merch store button opens the Discord invite instead, unless the setting turns it off.
        [HarmonyPatch(typeof(FejdStartup), "OnMerchStoreButton")]
        [HarmonyPrefix]
        static bool FejdStartup_OnMerchStoreButton()
        {
            if (!DiscordButtonOn) return true;
            Application.OpenURL(InviteUrl);
            return false;
        }

        static readonly Dictionary<string, Sprite> Pictures = new Dictionary<string, Sprite>();

        // Each change is tried on its own, so one that fails leaves the other in place.
        [HarmonyPatch(typeof(FejdStartup), "Start")]
        [HarmonyPostfix]
        static void FejdStartup_Start(FejdStartup __instance)
        {
            try { DiscordButton(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Menu: the merch button was left alone: " + e.Message); }

            try { MenuLinks(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Menu: the extra links were not added: " + e.Message); }
        }

        static void DiscordButton(FejdStartup fejd)
        {
            // This is reset on every menu Start, so the flag reflects only the current menu.
            DiscordButtonDone = false;
            if (!DiscordButtonOn) return;

            object field = Traverse.Create(fejd).Field("m_merchStoreButton").GetValue();
            GameObject go = field as GameObject ?? (field as Component)?.gameObject;
            if (go == null) return;

            // The image with the merch sprite on it, or failing that the first image.
            Image picture = go.GetComponentsInChildren<Image>(true)
                .FirstOrDefault(i => i.sprite != null && i.sprite.name.IndexOf("merch", StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? go.GetComponentInChildren<Image>(true);
            if (picture == null) return;

            // Every other image under the button is hidden.
            foreach (Image i in go.GetComponentsInChildren<Image>(true))
                if (i != picture) i.enabled = false;

            Sprite discord = Picture("branding/join_discord.png", "ValheimMMO_join_discord");
            if (discord != null)
            {
                picture.sprite = discord;
                picture.color = Color.white;
                picture.preserveAspect = true;

                // Shrunk and moved up and to the left; the modded text is then kept clear of it.
                RectTransform pictureRt = picture.rectTransform;
                pictureRt.localScale = Vector3.one * 0.6f;
                pictureRt.anchoredPosition += new Vector2(-pictureRt.rect.width * 0.12f, pictureRt.rect.height * 0.30f);
                _discordPicture = pictureRt;
                LiftModdedText(fejd, pictureRt);
                DiscordButtonDone = true;
                return;
            }

            // Without the image: a text label, in the game's Norse font where there is one.
            picture.color = new Color(1f, 1f, 1f, 0f);
            TMP_Text model = fejd.GetComponentsInChildren<TMP_Text>(true)
                .FirstOrDefault(t => t.font != null && t.font.name.IndexOf("Norse", StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? fejd.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.font != null);

            GameObject text = new GameObject("ValheimMMO_discord_label", typeof(RectTransform));
            text.transform.SetParent(picture.transform, false);
            RectTransform rt = (RectTransform)text.transform;
            // The anchors reach past the image's left edge (−0.6 to 0.64 of its width), which
            // gives the right-aligned label room to the left.
            rt.anchorMin = new Vector2(-0.6f, 0f);
            rt.anchorMax = new Vector2(0.64f, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            TextMeshProUGUI label = text.AddComponent<TextMeshProUGUI>();
            if (model != null) label.font = model.font;
            label.text = "Join our Discord";
            label.alignment = TextAlignmentOptions.Right;
            label.enableAutoSizing = true;
            label.enableWordWrapping = false;
            label.fontSizeMin = 18; label.fontSizeMax = 44;
            label.color = new Color32(0xF2, 0xA0, 0x30, 0xFF);
            // With raycasts off, clicks on the label still reach the button.
            label.raycastTarget = false;
            DiscordButtonDone = true;
        }

        // Checked every frame, because the modded text may be moved again after Start.
        [HarmonyPatch(typeof(FejdStartup), "LateUpdate")]
        [HarmonyPostfix]
        static void FejdStartup_LateUpdate(FejdStartup __instance)
        {
            // Nothing is measured when the image was never swapped or is not shown.
            if (_discordPicture != null && _discordPicture.gameObject.activeInHierarchy)
                LiftModdedText(__instance, _discordPicture);
        }

        static void LiftModdedText(FejdStartup fejd, RectTransform picture)
        {
            GameObject modded = Traverse.Create(fejd).Field("m_moddedText").GetValue() as GameObject;
            if (modded == null || picture == null) return;
            if (!modded.activeInHierarchy) return;

            // Measure the largest rect under the text object, or failing that the object itself.
            RectTransform textRt = modded.GetComponentsInChildren<RectTransform>(true)
                .OrderByDescending(r => r.rect.width * r.rect.height).FirstOrDefault();
            // GetComponentsInChildren includes the object itself, so this is reached only when
            // nothing under it has a RectTransform.
            if (textRt == null) textRt = (RectTransform)modded.transform;

            Vector3[] t = new Vector3[4], p = new Vector3[4];
            textRt.GetWorldCorners(t);
            picture.GetWorldCorners(p);

            // This only tests horizontal overlap. Corners run clockwise from bottom-left, so t[0]
            // is the text's bottom-left, t[2] its top-right, and p[1] the picture's top-left.
            bool overlapping = t[0].x < p[2].x && t[2].x > p[0].x;
            // The 14 is scaled by the parent's world scale (lossy over local), so the 0.6 shrink
            // on the picture does not shrink the gap. The Max keeps a zero local scale from
            // dividing by zero.
            float gap = 14f * picture.lossyScale.y / Mathf.Max(0.01f, picture.localScale.y);   // 14 px
            // This is positive while the text's bottom sits below the picture's top plus the gap.
            // For example, a picture top at 300, a gap of 14 and a text bottom at 290 give 24, so
            // the text is raised 24.
            float overtop = (p[1].y + gap) - t[0].y;
            if (overlapping && overtop > 0f) modded.transform.position += new Vector3(0f, overtop, 0f);
        }

        const int LinkCount = 3;

        /// <summary>How many links were added.</summary>
        public static int LinksAdded;

        static GameObject _donateLink;
        static RectTransform _discordPicture;

        static void MenuLinks(FejdStartup fejd)
        {
            LinksAdded = 0;
            object bottom = Traverse.Create(fejd).Field("m_showChangelogButton").GetValue();
            GameObject go = bottom as GameObject ?? (bottom as Component)?.gameObject;
            if (go == null || go.transform.parent == null) return;

            Add(go, "Website",            () => Application.OpenURL(Website));
            Add(go, DonateLabel(),        () => Application.OpenURL(Donate));
            // The lookup relies on Add naming any label that starts with "Donate" as "MMO_Link
            // Donate", so it finds the link whether or not the goal is in its label.
            _donateLink = go.transform.parent.Find("MMO_Link Donate")?.gameObject;
            Add(go, "Report a problem",   () => Application.OpenURL(Tickets));

            // With a layout group the group is moved up to make room for the added links.
            if (go.transform.parent.GetComponent<LayoutGroup>() != null && go.transform.parent is RectTransform p)
                p.anchoredPosition += new Vector2(0f, ((RectTransform)go.transform).rect.height * LinksAdded * 1.1f);
        }

        static string DonateLabel()
            => DonationGoal.Short == null ? "Donate to the Valheim MMO Project"
                                          : "Donate · " + DonationGoal.Short;

        /// <summary>
        /// Refreshes the donate link's label once the donation goal is known.
        /// </summary>
        public static void ShowGoal()
        {
            if (_donateLink == null) return;
            foreach (TMP_Text t in _donateLink.GetComponentsInChildren<TMP_Text>(true))
                t.text = DonateLabel();
        }

        static void Add(GameObject model, string label, UnityAction act)
        {
            // A copy of the model button, with its look.
            GameObject go = Object.Instantiate(model, model.transform.parent);
            // Both donate labels get the same name here, so ShowGoal can find the link again after
            // its label changes.
            go.name = "MMO_Link " + (label.StartsWith("Donate") ? "Donate" : label);
            go.SetActive(true);

            foreach (TMP_Text t in go.GetComponentsInChildren<TMP_Text>(true)) t.text = label;
            foreach (Transform child in go.transform)               // hide notice badges
                if (child.GetComponent<TMP_Text>() == null && child.GetComponent<Image>() != null &&
                    child.name.IndexOf("notice", StringComparison.OrdinalIgnoreCase) >= 0)
                    child.gameObject.SetActive(false);

            Button b = go.GetComponent<Button>() ?? go.GetComponentInChildren<Button>(true);
            // A copy without a button is removed and not counted in LinksAdded.
            if (b == null) { Object.Destroy(go); return; }
            // A new event drops the listeners copied from the changelog button, so the link does
            // not also open the changelog.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(act);

            if (go.transform.parent.GetComponent<LayoutGroup>() == null)
            {
                RectTransform rt = (RectTransform)go.transform;
                // Earlier copies move further up, so they stack above the model in the order
                // added. With a 40-high button, Website moves 3×40×1.05 = 126, Donate 84 and
                // Report a problem 42.
                rt.anchoredPosition += new Vector2(0f, rt.rect.height * (LinkCount - LinksAdded) * 1.05f);
            }
            LinksAdded++;
        }

        // Opens the settings window and selects the keys tab or another one.
        static void OpenSettings(FejdStartup fejd, bool keys)
        {
            if (Settings.instance == null)                           // open the window first
                AccessTools.Method(typeof(FejdStartup), "OnButtonSettings")?.Invoke(fejd, null);
            fejd.StartCoroutine(SelectTab(keys));
        }

        /// <summary>One frame later the window is open and its tabs have been found.</summary>
        static IEnumerator SelectTab(bool keys)
        {
            yield return null;
            TabHandler tabs = SettingsTabs.Tabs(Settings.instance);
            int i = tabs == null ? -1 : tabs.m_tabs.FindIndex(t =>
                t.m_page != null && t.m_page.GetComponent<SettingsTabs.Page>() is var p
                && p != null && p.Keys == keys);
            if (i >= 0) tabs.SetActiveTab(i, true, true);
        }

        // A bundled image, loaded once; null is kept if it cannot be read.
        static Sprite Picture(string resource, string name)
        {
            if (Pictures.TryGetValue(resource, out Sprite sprite)) return sprite;

            byte[] bytes = DataFiles.Bytes(resource);
            // LoadImage is found by reflection. When the module is absent, load is null and no
            // sprite is made.
            MethodInfo load = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
            Sprite made = null;
            if (bytes != null && load != null)
            {
                // The 2×2 size is replaced by LoadImage with the image's own size.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
                if ((bool)load.Invoke(null, new object[] { tex, bytes }))
                {
                    made = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    made.name = name;
                }
            }
            // A failed load is cached as null too, so it is not retried on every call.
            return Pictures[resource] = made;
        }

        // The menu music: the bundled clip is loaded once and put into the "menu" entry of
        // MusicMan.m_music.
        static ConfigEntry<bool> _musicOn;

        /// <summary>
        /// The menu music's setting, bound together with the others in <see cref="Bind"/>.
        /// </summary>
        public static void BindMusic(ConfigFile config)
        {
            _musicOn = config.Bind("UI", "MenuMusic", true,
                "Play the ValheimMMO main menu music instead of Valheim's");
        }

        // The clip is loaded on the first Awake, then reused.
        [HarmonyPatch(typeof(MusicMan), "Awake")]
        [HarmonyPostfix]
        static void MusicMan_Awake(MusicMan __instance)
        {
            // Only an explicit false turns the music off. Before Bind has run, the new music is
            // used.
            if (_musicOn != null && !_musicOn.Value) return;
            // A later MusicMan gets the clip already loaded, and the flag keeps a second load from
            // starting.
            if (_menuClip != null) { UseMenuClip(__instance); return; }
            if (!_musicLoading) __instance.StartCoroutine(LoadMenuMusic(__instance));
        }

        static AudioClip _menuClip;
        static bool _musicLoading;

        /// <summary>true once the main menu has the ValheimMMO clip.</summary>
        public static bool MenuMusicSet;

        static IEnumerator LoadMenuMusic(MusicMan man)
        {
            _musicLoading = true;
            byte[] bytes = DataFiles.Bytes("branding/mainmenu.ogg");
            if (bytes == null) yield break;

            // UnityWebRequest reads the clip from a file: URL, so it is written to BepInEx's cache first.
            string dir = Path.Combine(BepInEx.Paths.CachePath, "ValheimMMO");
            string path = Path.Combine(dir, "mainmenu.ogg");
            try
            {
                Directory.CreateDirectory(dir);
                // The cached file is rewritten only when it is missing or its size differs from
                // the bundled bytes.
                if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
                    File.WriteAllBytes(path, bytes);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Menu: music not written: " + e.Message);
                yield break;
            }

            using (var req = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(
                "file:///" + path.Replace('\\', '/'), AudioType.OGGVORBIS))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("Menu: music not loaded: " + req.error);
                    yield break;
                }
                _menuClip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(req);
                _menuClip.name = "ValheimMMO_menu";
            }

            // This uses Unity's null check, so a MusicMan destroyed during the load is skipped.
            if (man != null) UseMenuClip(man);
        }

        /// <summary>
        /// Puts the clip into MusicMan's "menu" entry and, on the main menu, into the playing source.
        /// </summary>
        static void UseMenuClip(MusicMan man)
        {
            // Without a list in m_music, or without a loaded clip, nothing changes.
            if (!(Traverse.Create(man).Field("m_music").GetValue() is System.Collections.IList music) || _menuClip == null) return;

            foreach (object room in music)
            {
                var t = Traverse.Create(room);
                // The "menu" entry is matched without regard to case. Only the first match is
                // changed.
                if (!string.Equals(t.Field("m_name").GetValue<string>(), "menu", StringComparison.OrdinalIgnoreCase)) continue;

                t.Field("m_clips").SetValue(new AudioClip[] { _menuClip });
                MenuMusicSet = true;

                // A source that is already playing does not pick up the new clip by itself.
                AudioSource src = Traverse.Create(man).Field("m_musicSource").GetValue<AudioSource>();
                // The source restarts only when it already has a different clip and the main menu
                // exists. Other scenes keep their music.
                if (src != null && src.clip != null && src.clip != _menuClip && FejdStartup.instance != null)
                {
                    src.clip = _menuClip;
                    src.loop = true;
                    src.Play();
                }
                Plugin.Log.LogInfo("Menu: ValheimMMO menu music");
                return;
            }
            Plugin.Log.LogWarning("Menu: no \"menu\" music in MusicMan (" + string.Join(", ",
                System.Linq.Enumerable.Cast<object>(music).Select(m => Traverse.Create(m).Field("m_name").GetValue<string>())) + ")");
        }

        // ── Patch notes ─────────────────────────────────────────────────────────────────────────

        static Sprite _emblem;

        static Sprite Emblem()
        {
            if (_emblem != null) return _emblem;

            byte[] bytes = DataFiles.Bytes("branding/emblem.png");
            MethodInfo log = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
            if (bytes == null || log == null) return null;
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            if (!(bool)log.Invoke(null, new object[] { tex, bytes })) return null;
            _emblem = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            _emblem.name = "ValheimMMO_emblem";
            return _emblem;
        }

        [HarmonyPatch(typeof(ChangeLog), "Start")]
        [HarmonyPostfix]
        static void ChangeLog_Start(ChangeLog __instance)
        {
            try { ShowNotes(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Menu: the changelog was left alone: " + e.Message); }
        }

        /// <summary>
        /// The bundled notes at the top of the changelog's longest text, above Valheim's own
        /// entries, which follow under a "Valheim" heading.
        /// </summary>
        static void ShowNotes(ChangeLog log)
        {
            NotesShown = false;
            if (_notesOn != null && !_notesOn.Value) return;                // MenuPatchNotes
            string notes = PatchNotes(3);
            // No notes means the changelog is left as it is.
            if (notes.Length == 0) return;

            TMP_Text text = log.GetComponentsInChildren<TMP_Text>(true)
                .OrderByDescending(t => (t.text ?? "").Length).FirstOrDefault();     // Valheim's changelog text
            if (text == null) return;

            // Rich text is turned on so the tags written by Render display as formatting.
            text.richText = true;
            text.text = notes + "\n\n<size=120%><b>Valheim</b></size>\n\n" + text.text;
            NotesShown = true;
        }

        /// <summary>Most recent first, at most <paramref name="count"/>.</summary>
        public static string PatchNotes(int count)
        {
            var versions = new List<KeyValuePair<System.Version, string>>();
            foreach (string name in typeof(MenuExtras).Assembly.GetManifestResourceNames())
            {
                if (!name.StartsWith("ValheimMMO.patchnotes/") || !name.EndsWith(".md")) continue;
                // This strips the prefix and the 3 characters of ".md". For example,
                // "ValheimMMO.patchnotes/0.39.2.md" gives "0.39.2".
                string v = name.Substring("ValheimMMO.patchnotes/".Length, name.Length - "ValheimMMO.patchnotes/".Length - 3);
                // Version.TryParse needs at least major.minor, so a name like "latest.md" is
                // skipped.
                if (!System.Version.TryParse(v, out System.Version parsed)) continue;

                // Versions above 0.39.9 are left out.
                if (parsed > System.Version.Parse("0.39.9")) continue;
                byte[] bytes = DataFiles.Bytes("patchnotes/" + v + ".md");
                if (bytes != null) versions.Add(new KeyValuePair<System.Version, string>(parsed, Encoding.UTF8.GetString(bytes)));
            }
            // This counts every version that was read, not just the ones shown.
            NotesVersions = versions.Count;

            var sb = new StringBuilder();
            foreach (var entry in versions.OrderByDescending(n => n.Key).Take(count))
            {
                // The blank line goes only between entries, never before the first one.
                if (sb.Length > 0) sb.Append("\n\n");
                sb.Append(Render(entry.Key.ToString(), entry.Value));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Markdown to TMP rich text: headings, bullets, links, bold and code. `&lt;` would read
        /// as a tag, so it is escaped first.
        /// </summary>
        static string Render(string version, string md)
        {
            string title = "", date = "";
            string body = md.Replace("\r\n", "\n");
            // Front matter is read only when the file starts with "---" followed by a newline.
            if (body.StartsWith("---\n"))
            {
                int end = body.IndexOf("\n---", 4, StringComparison.Ordinal);
                if (end > 0)
                {
                    foreach (string line in body.Substring(4, end - 4).Split('\n'))
                    {
                        // Only the title and date keys are read. Other front-matter lines are
                        // dropped.
                        if (line.StartsWith("title:")) title = line.Substring(6).Trim();
                        else if (line.StartsWith("date:")) date = line.Substring(5).Trim();
                    }
                    // The body resumes just after the closing "\n---". The rest of that line,
                    // often a newline, is skipped later as an empty line.
                    body = body.Substring(end + 4);
                }
            }

            var sb = new StringBuilder();
            sb.Append("<size=130%><b><color=#FFD27A>ValheimMMO ").Append(version).Append("</color></b></size>");
            if (date.Length > 0) sb.Append("  <color=#A8977D>").Append(date).Append("</color>");
            if (title.Length > 0) sb.Append("\n<i>").Append(Escape(title)).Append("</i>");

            foreach (string line in body.Split('\n'))
            {
                string l = line.TrimEnd();
                if (l.Length == 0) continue;

                if (l.StartsWith("## ")) { sb.Append("\n\n<size=115%><b><color=#E8B45A>").Append(Escape(l.Substring(3))).Append("</color></b></size>"); continue; }
                // Only "# " is dropped here. "## " was matched first.
                if (l.StartsWith("# ")) continue;                         // the title, shown above

                string item = l.StartsWith("- ") ? "• " + l.Substring(2) : l;
                // Escaping comes before the markdown rules, so only the tags added here render as
                // tags.
                item = Escape(item);
                item = Link.Replace(item, "$1");                        // text of a [label](url)
                item = Bold.Replace(item, "<b>$1</b>");
                item = Code.Replace(item, "$1");
                sb.Append('\n').Append(item);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each "&lt;" is wrapped in noparse, so text from a note cannot open a rich-text tag.
        /// </summary>
        static string Escape(string s) => s.Replace("<", "<noparse><</noparse>");

        static readonly Regex Bold = new Regex(@"\*\*(.+?)\*\*");
        /// <summary>
        /// A link keeps only its label. The URL is dropped.
        /// </summary>
        static readonly Regex Link = new Regex(@"\[([^\]]+)\]\([^)]+\)");
        static readonly Regex Code = new Regex(@"`([^`]+)`");
    }
}
