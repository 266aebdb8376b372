/*
 * Builds a bestiary page that sits over a character UI's journal menu, made entirely of uGUI
 * objects created in code. Initialize lays out a hidden page and an entry button once. LateUpdate
 * then decides each frame whether the button belongs in the journal footer, closes the page when
 * the journal goes away, and, while open, polls the plugin's book for a new revision and paces
 * model rendering. Open saves and hides the journal's CanvasGroup, and Close restores it.
 * RefreshList builds or restyles the creature rows from the book, the search text and the filter.
 * RefreshDetails fills the notes column and the specimen viewer for the selected key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SolmeLin
{
    /// <summary>
    /// LateUpdate does nothing until Initialize has set root, ui and plugin, so Initialize must run
    /// first.
    /// </summary>
    public sealed class GuideView : MonoBehaviour
    {
        /// <summary>
        /// Shared palette: Ink colours body text, Muted colours secondary labels and untested
        /// defenses, Gold colours headings and accents, and Dark backs the page.
        /// </summary>
        private static readonly Color Ink = new Color(0.86f, 0.84f, 0.79f);
        private static readonly Color Muted = new Color(0.68f, 0.65f, 0.58f);
        private static readonly Color Gold = new Color(0.93f, 0.69f, 0.23f);
        private static readonly Color Dark = new Color(0.075f, 0.085f, 0.08f);
        private CharacterUI ui;
        private Plugin plugin;
        private Character character;
        private GuideBook book;
        /// <summary>
        /// root covers the whole UI panel. page is the book panel under it. list and notes are the
        /// scrolling Content rects that Scroll returns, not the scroll frames.
        /// </summary>
        private RectTransform root, page, list, notes;
        private Button entryButton, backButton;
        /// <summary>
        /// Cached once it is found by name, so the hierarchy search in AttachJournalLauncher runs
        /// only until the footer exists.
        /// </summary>
        private RectTransform journalFooter;
        private Text title, subtitle, count, records, specimenHint;
        private InputField search;
        private RawImage model;
        private Font font;
        private GuideSkin skin;
        /// <summary>
        /// The journal's CanvasGroup and its alpha, interactable and raycast state are captured in
        /// Open, so Close can put the journal back the way it was.
        /// </summary>
        private CanvasGroup journalGroup;
        private float journalAlpha;
        private bool journalInteractable, journalRaycasts;
        /// <summary>
        /// rows holds every object placed in the list, including the empty-list message. rowButtons
        /// and rowCounts hold only visible creatures, keyed by creature key, and rowButtons' key
        /// set is what the reuse check compares against visibility.
        /// </summary>
        private readonly List<GameObject> rows = new List<GameObject>();
        private readonly Dictionary<string, Button> rowButtons = new Dictionary<string, Button>();
        private readonly Dictionary<string, Text> rowCounts = new Dictionary<string, Text>();
        /// <summary>
        /// These start at -1 so the first RefreshList can never match the cached state and always
        /// builds the rows.
        /// </summary>
        private int listCount = -1, listDefeatedCount = -1; private string listQuery = "";
        private bool listFilter;
        /// <summary>
        /// An empty string means nothing is selected; RefreshDetails then shows the introductory
        /// text.
        /// </summary>
        private string selected = "";
        /// <summary>
        /// -1 never equals a real revision, so the next poll reloads the list and details.
        /// </summary>
        private int revision = -1;
        private SpecimenViewer viewer;
        /// <summary>
        /// Next unscaled times for the book poll and the model render, so both keep running while
        /// game time is paused or scaled.
        /// </summary>
        private float refreshAt, renderAt;
        private bool open;
        /// <summary>
        /// Requires both the open flag and an active page, so a hidden parent also reports closed.
        /// </summary>
        public bool IsOpen { get { return open && page && page.gameObject.activeInHierarchy; } }
        private bool defeatedOnly;
        /// <summary>
        /// Creates the whole layout once. Every position is a pair of anchor corners given as
        /// fractions of the parent, with zero offsets.
        /// </summary>
        public void Initialize(CharacterUI owner, Plugin instance)
        {
            ui = owner; plugin = instance; character = ui.TargetCharacter;
            // Uses the font of the first Text under the UI, inactive ones included, and falls back
            // to the built-in Arial font.
            Text source = ui.GetComponentInChildren<Text>(true); font = source && source.font ? source.font : Resources.GetBuiltinResource<Font>("Arial.ttf");
            skin = new GuideSkin(font);
            // The discovered font only seeds GuideSkin; from here on, every small label uses the
            // skin's body font.
            font = skin.Body;
            root = Rect("SolmeLin", ui.UIPanel ? ui.UIPanel : (RectTransform)ui.transform, 0, 0, 1, 1);
            root.gameObject.AddComponent<CanvasGroup>();
            // Created under root but reparented into the journal footer by AttachJournalLauncher,
            // where LateUpdate shows it.
            entryButton = Button(root, "BESTIARY", .065f, .095f, .26f, .142f, Open);
            page = Rect("Field Guide Book", root, .025f, .115f, .975f, .89f);
            Image paper = page.gameObject.AddComponent<Image>(); paper.color = Dark;
            skin.Surface(paper, "tex_men_backgroundDialogue");
            RectTransform inner = Rect("Creature record", page, .255f, .024f, .981f, .976f);
            Image innerSheet = inner.gameObject.AddComponent<Image>(); innerSheet.color = new Color(.07f, .075f, .08f);
            skin.Surface(innerSheet, "tex_men_backgroundDetailPanel");
            Label(page, "BESTIARY OF SELREREX", .025f, .922f, .230f, .974f, 16, Muted);
            Label(page, "Bestiary", .025f, .848f, .240f, .928f, 36, Gold);
            count = Label(page, "Your discoveries", .026f, .800f, .237f, .850f, 14, Gold);
            BuildSearch();
            // Each filter button sets defeatedOnly and goes through RefreshFiltered, so a
            // selection that drops out of view also updates the details.
            Button(page, "All", .024f, .665f, .124f, .712f, delegate { defeatedOnly = false; RefreshFiltered(); });
            Button(page, "Defeated", .132f, .665f, .238f, .712f, delegate { defeatedOnly = true; RefreshFiltered(); });
            list = Scroll(page, "Creature index", .015f, .105f, .245f, .650f, 5);
            backButton = Button(page, "BACK TO JOURNAL", .025f, .025f, .236f, .079f, Close);
            title = Label(page, "Every encounter tells a story", .287f, .858f, .957f, .950f, 36, Gold);
            subtitle = Label(page, "Discover creatures through exploration, combat and looting.", .290f, .804f, .958f, .865f, 15, Muted);
            Rule(page, .287f, .795f, .957f);
            RectTransform stage = Rect("Specimen", page, .275f, .205f, .613f, .780f);
            Image specimen = stage.gameObject.AddComponent<Image>(); specimen.color = new Color(.055f, .060f, .065f);
            skin.Surface(specimen, "tex_men_backgroundCompare");
            specimen.color = new Color(.8f, .8f, .8f, 1f);
            model = Rect("Creature portrait", stage, 0, 0, 1, 1).gameObject.AddComponent<RawImage>();
            model.raycastTarget = true;
            // Keeps the portrait at a 1.28 width-to-height ratio, fitted inside the stage however
            // the stage is sized.
            AspectRatioFitter fit = model.gameObject.AddComponent<AspectRatioFitter>(); fit.aspectRatio = 1.28f; fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // The drag component gets a reference back to this view; Rotate and Zoom below are its
            // public entry points.
            SpecimenDrag drag = model.gameObject.AddComponent<SpecimenDrag>(); drag.View = this;
            specimenHint = Label(page, "CREATURE SPECIMEN", .290f, .205f, .602f, .253f, 12, Muted); specimenHint.alignment = TextAnchor.MiddleCenter;
            Button(page, "<", .297f, .120f, .351f, .177f, delegate { Rotate(-30f); });
            Text rotate = Label(page, "DRAG TO ROTATE", .360f, .120f, .529f, .177f, 12, Muted); rotate.alignment = TextAnchor.MiddleCenter;
            Button(page, ">", .539f, .120f, .594f, .177f, delegate { Rotate(30f); });
            records = Label(page, "No creatures recorded yet.", .291f, .035f, .615f, .110f, 15, Ink); records.alignment = TextAnchor.MiddleCenter;
            notes = Scroll(page, "Creature notes", .642f, .060f, .958f, .775f, 11);
            Text instruction = Label(page, "Scroll for more field notes", .644f, .023f, .956f, .053f, 12, Muted);
            instruction.alignment = TextAnchor.MiddleRight;
            // Both start hidden; LateUpdate turns the entry button on only while the journal is
            // the current menu.
            page.gameObject.SetActive(false); entryButton.gameObject.SetActive(false);
            viewer = new SpecimenViewer();
        }

        private void BuildSearch()
        {
            // A framed InputField whose text and placeholder labels are children of the same box.
            RectTransform box = Rect("Search", page, .025f, .730f, .236f, .786f);
            Image frame = box.gameObject.AddComponent<Image>();
            frame.color = new Color(1f, 1f, 1f, .08f);
            skin.Surface(frame, "tex_men_characterCreationTextFieldBackgroundSlice");
            search = box.gameObject.AddComponent<InputField>();
            Text content = Label(box, "", .04f, .04f, .96f, .96f, 16, Cream);
            Text placeholder = Label(box, "Search discoveries...", .04f, .04f, .96f, .96f, 14, Gold);
            search.textComponent = content; search.placeholder = placeholder; search.characterLimit = 80;
            // Every edit re-runs the filter. The changed query fails the reuse check in
            // RefreshList, so the rows are rebuilt.
            search.onValueChanged.AddListener(delegate { RefreshFiltered(); });
        }

        private void LateUpdate()
        {
            // Skips everything until Initialize has run, and stops after any of these objects is
            // destroyed.
            if (!root || !ui || !plugin) return;
            // Any exception in the frame logic is reported through the plugin, and the page is
            // closed instead of staying half-updated.
            try
            {
                // The guide only works for the local player's character, and only once the plugin
                // reports ready.
                bool ready = Plugin.Ready && ui.TargetCharacter && ui.TargetCharacter.IsLocalPlayer;
                bool menu = ready && ui.GetIsMenuDisplayed(CharacterUI.MenuScreens.Journal);
                MenuPanel journal = menu ? ui.GetMenu(CharacterUI.MenuScreens.Journal) : null;
                // A different target character invalidates the cached book, the selection and the
                // revision, so the next Open loads that character's records.
                if (character != ui.TargetCharacter) { Close(); character = ui.TargetCharacter; book = null; selected = ""; revision = -1; }
                // If the journal is closed underneath an open page, the page closes with it.
                if (!menu && open) Close();
                // The && chain stops early, so AttachJournalLauncher, which may reparent the
                // button, runs only when the journal is the current menu and the page is closed.
                bool show = menu && journal && ui.GetCurrentMenu() == journal && !open && AttachJournalLauncher();
                entryButton.gameObject.SetActive(show);
                if (show || open) root.SetAsLastSibling();
                if (!open) return;
                // The journal group is zeroed again on every open frame, which overrides any
                // change made to it elsewhere during the frame.
                if (journalGroup) { journalGroup.alpha = 0; journalGroup.interactable = false; journalGroup.blocksRaycasts = false; }
                root.SetAsLastSibling();
                // Polls the book at most every 0.75 seconds instead of every frame.
                if (Time.unscaledTime >= refreshAt)
                {
                    refreshAt = Time.unscaledTime + .75f;
                    GuideBook latest = plugin.Book(character);
                    // Reloads when the plugin returns a different book or a new revision. Passing
                    // false keeps the current specimen unless no texture is shown.
                    if (book != latest || revision != latest.Revision) { book = latest; revision = book.Revision; RefreshList(); RefreshDetails(false); }
                }
                // Renders at most every 0.05 seconds, about 20 times a second, and passes that
                // interval to the viewer.
                if (viewer != null && viewer.Available && Time.unscaledTime >= renderAt) { renderAt = Time.unscaledTime + .05f; viewer.Render(.05f); }
            }
            catch (Exception e) { plugin.Report(e); Close(); }
        }
        /// <summary>
        /// Returns false until a RectTransform named "Journal PanelFooter" exists under the UI
        /// panel, inactive objects included, which keeps the entry button hidden.
        /// </summary>
        private bool AttachJournalLauncher()
        {
            if (!journalFooter)
                foreach (RectTransform candidate in ui.UIPanel.GetComponentsInChildren<RectTransform>(true))
                    if (candidate.name == "Journal PanelFooter") { journalFooter = candidate; break; }
            if (!journalFooter) return false;
            RectTransform rect = (RectTransform)entryButton.transform;
            // Reparents only once. The button is anchored to the footer's left middle, inset 8
            // units, with a size of 170 by 30.
            if (rect.parent != journalFooter)
            {
                rect.SetParent(journalFooter, false);
                rect.anchorMin = rect.anchorMax = new Vector2(0, .5f);
                rect.pivot = new Vector2(0, .5f);
                rect.anchoredPosition = new Vector2(8, 0);
                rect.sizeDelta = new Vector2(170, 30);
                rect.SetAsLastSibling();
                // Rect copied root's layer when the button was built, so the button and every
                // child take the footer's layer after the move.
                foreach (Transform child in rect.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = journalFooter.gameObject.layer;
            }
            return true;
        }
        public void Open()
        {
            // Does nothing if the page is already open, the plugin isn't ready, the target isn't
            // the local player, or the journal isn't displayed.
            if (open || !Plugin.Ready || !Plugin.Local(ui.TargetCharacter) || !ui.GetIsMenuDisplayed(CharacterUI.MenuScreens.Journal)) return;
            character = ui.TargetCharacter; ui.ShowMenu(CharacterUI.MenuScreens.Journal);
            MenuPanel journal = ui.GetMenu(CharacterUI.MenuScreens.Journal);
            journalGroup = journal ? journal.GetComponent<CanvasGroup>() : null;
            // Saves the journal group's state before hiding it, so Close can restore exactly these
            // values.
            if (journalGroup) { journalAlpha = journalGroup.alpha; journalInteractable = journalGroup.interactable; journalRaycasts = journalGroup.blocksRaycasts; journalGroup.alpha = 0; journalGroup.interactable = false; journalGroup.blocksRaycasts = false; }
            open = true; page.gameObject.SetActive(true); root.SetAsLastSibling(); entryButton.gameObject.SetActive(false);
            // Open always reloads the book and passes true, so the specimen is reloaded for the
            // current selection.
            book = plugin.Book(character); revision = book.Revision; RefreshList(); RefreshDetails(true);
            // Gives the back button the initial selection when the page appears.
            ui.SetSelectedGameObject(backButton.gameObject);
        }
        /// <summary>
        /// Safe to call again after the page is already closed: each step checks its object, and
        /// journalGroup is cleared after its first restore.
        /// </summary>
        public void Close()
        {
            open = false; if (page) page.gameObject.SetActive(false);
            if (journalGroup)
            {
                // The saved journal state is restored only if the journal menu is still shown.
                // Otherwise the group stays invisible and non-interactive, for example when the
                // whole menu closed.
                bool visible = ui && ui.GetIsMenuDisplayed(CharacterUI.MenuScreens.Journal);
                journalGroup.alpha = visible ? journalAlpha : 0;
                journalGroup.interactable = visible && journalInteractable;
                journalGroup.blocksRaycasts = visible && journalRaycasts;
                journalGroup = null;
            }
            if (viewer != null) viewer.Dispose();
            if (model) model.texture = null;
        }
        /// <summary>
        /// A search or filter can move the selection to another row, and the details follow it.
        /// </summary>
        private void RefreshFiltered() { string shown = selected; RefreshList(); if (selected != shown) RefreshDetails(true); }
        /// <summary>
        /// Builds from non-hidden entries only. The header count ignores the search and the filter:
        /// with 1 entry it reads "1 enemy discovered", with 3 it reads "3 enemies discovered".
        /// </summary>
        private void RefreshList()
        {
            if (book == null || !list) return;
            List<CreatureEntry> all = book.Creatures.Where(delegate(CreatureEntry e) { return !e.HiddenNonEnemy; }).ToList();
            count.text = all.Count + (all.Count == 1 ? " enemy discovered" : " enemies discovered");
            // Trimmed before use, so "  wolf " matches a name containing "Wolf", because the
            // comparison ignores case.
            string query = search ? search.text.Trim() : "";
            int defeated = all.Count(delegate(CreatureEntry e) { return e.Kills > 0; });
            Func<CreatureEntry, bool> visible = delegate(CreatureEntry e)
            {
                return (!defeatedOnly || e.Kills > 0) && (query.Length == 0 || e.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
            };
            // The rows are reused only when the entry count, the set of shown keys, the search
            // text and the filter all match the last build. With the defeated filter on, the
            // defeated count must also match, because a first kill can add a row without changing
            // the total count.
            if (listCount == all.Count && all.All(delegate(CreatureEntry e) { return rowButtons.ContainsKey(e.Key) == visible(e); }) && listQuery == query && listFilter == defeatedOnly
                && (!defeatedOnly || listDefeatedCount == defeated))
            {
                // Fast path: the same rows stay and only their highlight and count text are
                // refreshed, for example after a click or a new kill.
                foreach (KeyValuePair<string, Button> pair in rowButtons)
                {
                    // Find can return null for a key no longer in the book; such rows are left
                    // unchanged.
                    CreatureEntry e = book.Find(pair.Key);
                    if (e != null && pair.Value)
                    {
                        skin.Button(pair.Value, true, selected == pair.Key);
                        rowCounts[pair.Key].text = e.Kills > 0 ? (e.Kills + " defeated") : "Encountered";
                    }
                }
                return;
            }
            // Full rebuild: destroys every row, including an empty-list message, and clears both
            // key maps.
            foreach (GameObject row in rows) Destroy(row); rows.Clear(); rowButtons.Clear(); rowCounts.Clear();
            // Records what this build was made from, for the next reuse check.
            listCount = all.Count; listQuery = query; listFilter = defeatedOnly; listDefeatedCount = defeated;
            IEnumerable<CreatureEntry> filtered = all.Where(visible);
            // Sorted by name without regard to case, so "bat" and "Bear" sort as they would
            // alphabetically.
            List<CreatureEntry> creatures = filtered.OrderBy(delegate(CreatureEntry e) { return e.Name; }, StringComparer.OrdinalIgnoreCase).ToList();
            // A selection that is no longer visible is dropped, and the first sorted row takes its
            // place. An empty list leaves selected empty.
            if (!creatures.Any(delegate(CreatureEntry e) { return e.Key == selected; })) selected = "";
            if (string.IsNullOrEmpty(selected) && creatures.Count > 0) selected = creatures[0].Key;
            foreach (CreatureEntry e in creatures)
            {
                string key = e.Key;
                // Each row's delegate keeps its own key. A click selects that key, restyles the
                // rows through the fast path, and reloads the details and the model.
                Button b = Button(list, "", 0, 0, 1, 1, delegate { selected = key; RefreshList(); RefreshDetails(true); });
                LayoutElement row = b.gameObject.AddComponent<LayoutElement>(); row.preferredHeight = 66; row.minHeight = 66;
                b.gameObject.AddComponent<ScrollSelectedRow>();
                skin.Button(b, true, selected == key);
                Label(b.transform, e.Name, .040f, .390f, .960f, .950f, 18, Cream);
                // Keys must be unique among the visible entries, because Dictionary.Add throws on
                // a duplicate key.
                rowCounts.Add(key, Label(b.transform, e.Kills > 0 ? (e.Kills + " defeated") : "Encountered", .040f, .040f, .960f, .400f, 12, Gold));
                rowButtons.Add(key, b);
                rows.Add(b.gameObject);
            }
            // The message depends on whether a query is active. It is added to rows so the next
            // rebuild destroys it.
            if (creatures.Count == 0) { Text empty = Label(list, query.Length > 0 ? "No matching discoveries." : "Your guide begins with your first encounter.", 0, 0, 1, 1, 16, Cream); empty.gameObject.AddComponent<LayoutElement>().preferredHeight = 90; rows.Add(empty.gameObject); }
        }
        /// <summary>
        /// changeModel true reloads the specimen. With false, the model is touched only when the
        /// portrait currently has no texture.
        /// </summary>
        private void RefreshDetails(bool changeModel)
        {
            // Destroy is deferred to the end of the frame, so iterating the notes transform while
            // destroying its children is safe.
            foreach (Transform child in notes) Destroy(child.gameObject);
            CreatureEntry e = book != null ? book.Find(selected) : null;
            // Hidden entries are treated as missing, matching their exclusion from the list.
            if (e != null && e.HiddenNonEnemy) e = null;
            if (e == null)
            {
                if (viewer != null) viewer.Dispose();
                model.texture = null; title.text = "Every encounter tells a story"; subtitle.text = "See a creature, fight it or loot its remains to begin an entry.";
                AddHeading("A guide earned through experience"); AddNote("Unknown weaknesses and rewards stay hidden. Your own encounters fill these pages.", 16);
                records.text = "Your adventure starts here."; model.enabled = false; specimenHint.text = "NO SPECIMEN DISCOVERED"; return;
            }
            title.text = e.Name; subtitle.text = "Last encountered: " + e.LastArea + "  |  First recorded: " + e.FirstSeen;
            // "0.#" keeps at most one decimal: 12.34 prints as "12.3" and 12 prints as "12".
            records.text = e.Kills + " defeated  /  " + e.Defeats + " defeats\nBest strike: " + e.BiggestHit.ToString("0.#") + " damage";
            AddHeading("TESTED DEFENSES");
            AddNote("Only damage types you have landed are revealed. Values reflect the last observed encounter.", 13);
            // knownTypes and knownNames are paired by index, and their order is the display order.
            // Each listed type always gets a row, showing "Not tested" when no note exists.
            int[] knownTypes = { 0, 5, 4, 3, 1, 2 };
            string[] knownNames = { "Physical", "Fire", "Frost", "Lightning", "Ethereal", "Decay" };
            for (int i = 0; i < knownTypes.Length; i++)
            {
                int type = knownTypes[i];
                ResistanceNote found = e.Resistances.Find(delegate (ResistanceNote n) { return n.Type == type; });
                AddResistance(knownNames[i], found);
            }
            // Resistance types outside the known set are added after them, under their own label.
            foreach (ResistanceNote note in e.Resistances)
            {
                if (!knownTypes.Contains(note.Type)) AddResistance(note.Label, note);
            }
            AddHeading("ATTACKS WITNESSED");
            if (e.Attacks.Count == 0) AddNote("No hits received from this creature yet.", 16);
            foreach (string attack in e.Attacks) AddNote("• " + attack, 16);
            // The hardest received hit is shown only when at least one hit was taken.
            if (e.HitsTaken > 0) AddNote("Hardest received hit: " + e.BiggestReceived.ToString("0.#") + " damage", 13);
            AddHeading("HARMFUL EFFECTS");
            if (e.Statuses.Count == 0) AddNote("No harmful effects recorded.", 16);
            foreach (string status in e.Statuses) AddNote("• " + status, 16);
            AddHeading("LOOT DISCOVERED");
            if (e.Loot.Count == 0) AddNote("Loot this creature's remains to record its rewards.", 16);
            foreach (LootNote loot in e.Loot) AddNote("• " + loot.Name + "  ×" + loot.Amount + " collected", 16);
            AddNote("Records belong to this character. Defeated counts include fights you participated in; observed loot is not a complete drop table.", 12);
            // The model is chosen by a key whose "<key>.afg" file exists in the plugin's cache
            // folder. The hint covers three cases: model available, models enabled but not
            // captured yet, or models disabled.
            if (changeModel || !model.texture) { if (plugin.Models.Value) viewer.Show(plugin.CacheFolder, e.ModelKey(key => System.IO.File.Exists(System.IO.Path.Combine(plugin.CacheFolder, key + ".afg")))); else viewer.Dispose(); model.texture = viewer.Texture; model.enabled = viewer.Available; specimenHint.text = viewer.Available ? "DRAG TO ROTATE  •  SCROLL TO ZOOM" : plugin.Models.Value ? "SPECIMEN NOT YET CAPTURED\nRecording its appearance may take a few seconds." : "CREATURE MODELS DISABLED"; }
        }
        /// <summary>
        /// Negative percents read as weakness in a green tint, zero reads as neutral, and positive
        /// reads as resistance. For example, -25 gives "Weak  -25%" and 40 gives "Resists  40%".
        /// </summary>
        private void AddResistance(string name, ResistanceNote note)
        {
            RectTransform row = Rect("Defense: " + name, notes, 0, 0, 1, 1);
            row.gameObject.AddComponent<LayoutElement>().preferredHeight = 34;
            Label(row, name, 0, 0, .44f, 1, 16, Ink);
            string value = note == null ? "Not tested" : note.Percent < 0 ? ("Weak  " + note.Percent.ToString("0.#") + "%") : note.Percent == 0 ? "Neutral  0%" : ("Resists  " + note.Percent.ToString("0.#") + "%");
            Text r = Label(row, value, .44f, 0, 1, 1, 14, note == null ? Muted : note.Percent < 0 ? new Color(.48f, .80f, .66f) : Ink);
            r.alignment = TextAnchor.MiddleRight;
        }
        private void AddHeading(string text) { Text t = Label(notes, text, 0, 0, 1, 1, 18, Gold); t.fontStyle = FontStyle.Bold; t.gameObject.AddComponent<LayoutElement>().preferredHeight = 40; }
        /// <summary>
        /// The minimum height is the font size plus 10, so size 16 gives 26. Preferred height -1
        /// leaves sizing to the ContentSizeFitter, which grows wrapped text to its full height.
        /// </summary>
        private void AddNote(string text, int size = 16) { Text t = Label(notes, text, 0, 0, 1, 1, size, Ink); t.alignment = TextAnchor.UpperLeft; LayoutElement element = t.gameObject.AddComponent<LayoutElement>(); element.minHeight = size + 10; element.preferredHeight = -1; t.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize; }
        public void Rotate(float amount) { if (viewer != null) viewer.Rotate(amount); }
        public void Zoom(float amount) { if (viewer != null) viewer.Zoom(amount); }
        /// <summary>
        /// A finished capture for the creature now on screen reloads the details so the new model
        /// appears. Captures for other creatures are ignored.
        /// </summary>
        internal void ModelChanged(string key) { if (open && selected == key) RefreshDetails(true); }
        /// <summary>
        /// Returns the Content rect, which is anchored to the top at full width and grows downward
        /// through the ContentSizeFitter. The nearly transparent frame image lets empty areas catch
        /// pointer events for scrolling.
        /// </summary>
        private RectTransform Scroll(Transform parent, string name, float x0, float y0, float x1, float y1, int spacing)
        {
            RectTransform frame = Rect(name, parent, x0, y0, x1, y1); frame.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, .001f);
            ScrollRect scroll = frame.gameObject.AddComponent<ScrollRect>(); scroll.horizontal = false; scroll.scrollSensitivity = 32;
            // The viewport ends 16 units short of the right edge, leaving room for the scrollbar
            // track.
            RectTransform view = Rect("Viewport", frame, 0, 0, 1, 1); view.gameObject.AddComponent<RectMask2D>(); view.offsetMax = new Vector2(-16, 0);
            RectTransform content = Rect("Content", view, 0, 1, 1, 1); content.pivot = new Vector2(.5f, 1);
            VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing; layout.childForceExpandHeight = false; layout.childForceExpandWidth = true; layout.childControlHeight = true; layout.childControlWidth = true;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.viewport = view; scroll.content = content;
            RectTransform barRect = Rect("Scroll track", frame, .993f, 0, 1, 1); barRect.gameObject.AddComponent<Image>().color = new Color(.50f, .40f, .22f, .17f);
            Scrollbar bar = barRect.gameObject.AddComponent<Scrollbar>(); bar.direction = Scrollbar.Direction.BottomToTop;
            RectTransform handle = Rect("Handle", barRect, 0, 0, 1, 1); Image handleImage = handle.gameObject.AddComponent<Image>();
            handleImage.color = Gold;
            bar.handleRect = handle; bar.targetGraphic = handleImage; scroll.verticalScrollbar = bar; scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            return content;
        }
        /// <summary>
        /// Zero offsets make the new rect fill exactly the anchor box given by the fractions. It
        /// also takes the parent's layer.
        /// </summary>
        internal static RectTransform Rect(string name, Transform parent, float x0, float y0, float x1, float y1)
        {
            GameObject g = new GameObject(name, typeof(RectTransform)); g.layer = parent.gameObject.layer; RectTransform t = g.GetComponent<RectTransform>();
            t.SetParent(parent, false); t.anchorMin = new Vector2(x0, y0); t.anchorMax = new Vector2(x1, y1); t.offsetMin = t.offsetMax = Vector2.zero; return t;
        }
        private Text Label(Transform parent, string value, float x0, float y0, float x1, float y1, int size, Color color)
        {
            // Sizes of 24 and above use the skin's heading font at the exact size. Smaller sizes
            // use the body font at size + 2, so 16 becomes 18. Raycasts are off so labels don't
            // block the buttons beneath them.
            Text t = Rect("Text", parent, x0, y0, x1, y1).gameObject.AddComponent<Text>(); t.text = value; t.font = skin != null && size >= 24 ? skin.Heading : font; t.fontSize = size >= 24 ? size : size + 2; t.color = color; t.supportRichText = false; t.alignment = TextAnchor.MiddleLeft; t.raycastTarget = false; t.horizontalOverflow = HorizontalWrapMode.Wrap; return t;
        }
        private Button Button(Transform parent, string caption, float x0, float y0, float x1, float y1, UnityAction action)
        {
            // An empty caption marks a creature row: it is named "Creature entry", styled as an
            // entry by the skin, and gets no centered caption label.
            RectTransform rect = Rect(caption.Length == 0 ? "Creature entry" : caption, parent, x0, y0, x1, y1);
            Image image = rect.gameObject.AddComponent<Image>(); image.color = new Color(.16f, .20f, .17f); Button b = rect.gameObject.AddComponent<Button>(); b.targetGraphic = image; ColorBlock colors = b.colors; colors.highlightedColor = new Color(1.5f, 1.5f, 1.3f); colors.pressedColor = new Color(.7f, .7f, .65f); b.colors = colors; b.onClick.AddListener(action);
            if (skin != null) skin.Button(b, caption.Length == 0, false);
            if (caption.Length > 0) { Text text = Label(rect, caption, .04f, 0, .96f, 1, 15, Cream); text.alignment = TextAnchor.MiddleCenter; }
            return b;
        }
        /// <summary>
        /// Equal top and bottom anchors plus a 1-unit sizeDelta height make a one-unit gold line
        /// across the given span.
        /// </summary>
        private static void Rule(Transform parent, float x0, float y, float x1) { RectTransform r = Rect("Gold rule", parent, x0, y, x1, y); r.sizeDelta = new Vector2(0, 1); r.gameObject.AddComponent<Image>().color = Gold; }
        /// <summary>
        /// Close restores the journal first. The entry button is destroyed on its own because it
        /// may have been moved into the journal footer, outside root.
        /// </summary>
        private void OnDestroy() { Close(); if (entryButton) Destroy(entryButton.gameObject); if (root) Destroy(root.gameObject); }
        /// <summary>
        /// Cream is used for captions, row names and the search input text.
        /// </summary>
        private static readonly Color Cream = new Color(.88f, .82f, .67f);
    }
}
