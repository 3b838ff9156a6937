/*
 * Lets the user browse this machine's folders in a popup dialog and hands the chosen file's path
 * to a callback. OpenFileOpenDialog fills in the title, folder context, callback and extra
 * buttons, then lists a start folder. ShowFolder gathers the entries and gives them to the
 * viewport's lazy list as bands of equal height. Each row is built only when it scrolls into view,
 * and pressing it calls Pick. Pick either re-lists a folder on a later event, or saves the file's
 * folder in the shared context, closes the dialog and calls the callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// Picks a file on this machine: lists a folder (".." first, then its folders, then the files
    /// its context accepts); clicking a folder opens it, clicking a file accepts it.
    /// </summary>
    public class FileOpenDialog : MonoBehaviour
    {
        /// <summary>
        /// Extra buttons are laid out in a row under extraButtonsRtr. Clicking one closes the
        /// dialog and then runs its action.
        /// </summary>
        public class ExtraButton
        {
            public string text;
            public Action action;
        }

        /// <summary>
        /// Which files are listed, and the folder shown last (shared by the dialogs using it).
        /// </summary>
        public class FolderContext
        {
            public string last_seen_directory;
            /// <summary>
            /// Each entry is lowercase with its leading dot, because ShowFolder compares it with
            /// the lowered Path.GetExtension. For example, "Photo.JPG" gives ".jpg", which matches.
            /// A null array lists every file.
            /// </summary>
            internal string[] extensions;

            public static FolderContext NewPictureContext()
            {
                return new FolderContext { extensions = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".tga", ".tif", ".tiff", ".gif", ".hdr", ".exr" } };
            }
        }

        public Text titleText, folderText;
        public RectTransform contentRtr;
        public RectTransform entryPrefab;
        public float entryHeight;
        public RectTransform extraButtonsRtr;
        public Button extraButtonPrefab;

        /// <summary>
        /// Both fields are set by OpenFileOpenDialog before the first ShowFolder, which reads
        /// ctx.extensions.
        /// </summary>
        FolderContext ctx;
        Action<string> accept;

        public static void OpenFileOpenDialog(Controller ctrl, string title, Action<string> accept_file_name,
                                              FolderContext ctx, Transform in_front_of,
                                              ExtraButton[] extra_buttons = null)
        {
            var dlg = PopupDialogsContainer.OpenDialog<FileOpenDialog>(ctrl, 0f, in_front_of);
            dlg.titleText.text = title;
            dlg.ctx = ctx;
            dlg.accept = accept_file_name;
            float x = 0f;
            // Buttons go left to right: each is placed at x, then x grows by its width plus 10.
            // For example, two buttons 100 wide sit at 0 and 110.
            foreach (var extra in extra_buttons ?? new ExtraButton[0])
            {
                var button = Instantiate(dlg.extraButtonPrefab, dlg.extraButtonsRtr);
                button.name = extra.text;
                button.GetComponentInChildren<Text>().text = extra.text;
                button.transform.localPosition = new Vector3(x, 0f, 0f);
                x += ((RectTransform)button.transform).rect.width + 10f;
                var action = extra.action;
                button.onClick.AddListener(() =>
                {
                    dlg.GetComponent<PopupDialog>().DoCloseDialog();
                    action();
                });
            }
            dlg.ShowFolder(StartFolder(ctx));
        }

        static string StartFolder(FolderContext ctx)
        {
            // The folders are tried in this order, and the first non-empty one that exists wins.
            // If none does, the process's current directory is used.
            foreach (var dir in new[] { ctx.last_seen_directory,
                                        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) })
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    return dir;
            return Directory.GetCurrentDirectory();
        }

        void ShowFolder(string dir)
        {
            // Making the path absolute means that both GetParent and the folder text work on the
            // full path.
            dir = Path.GetFullPath(dir);
            var entries = new List<(string name, string path, bool is_dir)>();
            string problem = null;
            var parent = Directory.GetParent(dir);
            // A root folder has no parent, so it gets no ".." row.
            if (parent != null)
                entries.Add(("..", parent.FullName, true));
            try
            {
                // Folders whose names start with "." are left out. Both lists are sorted ignoring
                // case.
                foreach (var sub in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                    if (!Path.GetFileName(sub).StartsWith("."))
                        entries.Add((Path.GetFileName(sub), sub, true));
                foreach (var file in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    if (ctx.extensions == null || ctx.extensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                        entries.Add((Path.GetFileName(file), file, false));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // If reading fails, whatever entries were already gathered, including "..", are
                // still listed, and the message is shown under the path.
                problem = e.Message;
            }
            folderText.text = problem == null ? dir : dir + "\n" + problem;

            var ll = contentRtr.GetComponentInParent<MaskVerticalLazyList>();
            // The old items and rows are removed before the new ones are added.
            ll.ClearItemsList();
            PopulationDlg.DestroyContent(contentRtr);
            // Each entry takes the band [top, top + entryHeight]. For example, with a height of
            // 30, the third entry is [60, 90].
            float top = 0f;
            foreach (var entry in entries)
            {
                var e = entry;
                ll.AddItem(top, top + entryHeight, (RectTransform content, float ytop, float ybottom) =>
                {
                    var row = Instantiate(entryPrefab, content);
                    row.name = e.name;
                    // Bands are measured downwards from the content's top edge, so a row's local y
                    // is the negative of its band's bottom.
                    row.localPosition = new Vector3(0f, -ybottom, 0f);
                    row.GetComponentInChildren<Text>().text = e.is_dir ? e.name + "/" : e.name;
                    row.GetComponent<GraphicWithClick>().onPointerDown = () => Pick(e.path, e.is_dir);
                    return row.gameObject;
                });
                top += entryHeight;
            }
            // Showing item 0 scrolls to the top and builds the rows that are visible.
            ll.ScrollToBringItemIntoView(0);
        }

        void Pick(string path, bool is_dir)
        {
            if (is_dir)
            {
                // Rebuilding the list now would destroy the row still handling this press.
                SceneLoader.OneShotEvent(() => { if (this) ShowFolder(path); });
                return;
            }
            // Saving the folder in the shared context makes the next dialog that uses this context
            // start here.
            ctx.last_seen_directory = Path.GetDirectoryName(path);
            // The dialog is closed before the callback runs.
            GetComponent<PopupDialog>().DoCloseDialog();
            accept(path);
        }
    }
}
