/*
 * Drives a review screen that shows one dataset image and its annotation boxes at a time, lets the
 * user add, resize, reclass, delete and paste boxes, and marks each image as reviewed, negative or
 * unlabelled. Load rebuilds the box list, bitmap and text for the image at Index. Every edit goes
 * through PushUndo before it and Changed after it, and Changed writes the whole box list back
 * through Save at once. Undo and redo are snapshot stacks that are cleared on each image change.
 * BoxesChanged tells the view to redraw after selection, threshold or box changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Gui.Training.Datasets;
using NLog;

namespace RalteRex.Gui.Training.ViewModels
{
    // Reviewing the generated annotations of a dataset: step through the
    // images, delete invalid boxes, change a box's class and save. One image
    // is loaded at a time - the dataset can be thousands of images and each one
    // is only decoded when it is shown.
    public partial class AnnotationEditorViewModel : ObservableObject, IDisposable
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        // Boxes smaller than this many training pixels are flagged as tiny
        private const double TinyBoxPixels = 4;

        // Training images are usually that big. Quality control uses it to
        // warn about boxes that cannot be trained
        private const double TypicalTrainingSize = 560;

        private readonly Dataset _dataset;

        private readonly IReadOnlyList<DatasetImageDto> _images;

        public ObservableCollection<EditableBox> Boxes { get; } = new();

        /// <summary>
        /// Copy of the boxes of the image that Go last left, used by PastePreviousBoxes; null until
        /// the first navigation.
        /// </summary>
        private List<EditableBox> _previousImageBoxes;

        /// <summary>
        /// Snapshots of the box list taken before each edit; Load clears both stacks, so history
        /// never crosses images.
        /// </summary>
        private readonly Stack<List<EditableBox>> _undo = new();

        private readonly Stack<List<EditableBox>> _redo = new();

        [ObservableProperty]
        private EditableBox _selectedBox;

        /// <summary>
        /// Selecting a box also makes its class the active class, so later edits continue with that
        /// class.
        /// </summary>
        partial void OnSelectedBoxChanged(EditableBox value)
        {
            if (value is not null)
            {
                // Editing a box of another class continues with that class
                var boxClass = Classes.FirstOrDefault(c => c.Id == value.ClassId);

                if (boxClass is not null && boxClass != ActiveClass)
                {
                    var box = value;
                    // Selection is cleared before ActiveClass changes because OnActiveClassChanged
                    // applies the new class to the selected box, which would push an undo and save
                    // a change the user never made. The nested calls find the class already
                    // matching, so they don't recurse again.
                    SelectedBox = null;
                    ActiveClass = boxClass;
                    SelectedBox = box;
                }
            }

            BoxesChanged?.Invoke(this, EventArgs.Empty);
        }

        [ObservableProperty]
        private DatasetClassViewModel _activeClass;

        partial void OnActiveClassChanged(DatasetClassViewModel value)
        {
            if (value is null)
            {
                return;
            }

            // Picking a class applies it to the selected box
            var box = SelectedBox;

            // Only a real class change is recorded; the confidence is dropped because the box is
            // now a manual choice.
            if (box is not null && box.ClassId != value.Id)
            {
                PushUndo();
                box.ClassId = value.Id;
                box.Confidence = null;
                Changed();
            }
        }

        [ObservableProperty]
        private string _title = string.Empty;

        [ObservableProperty]
        private string _info = string.Empty;

        [ObservableProperty]
        private string _warning;

        [ObservableProperty]
        private int _index;

        [ObservableProperty]
        private ReviewState _state;

        [ObservableProperty]
        private Bitmap _image;

        [ObservableProperty]
        private double _confidenceThreshold;

        partial void OnConfidenceThresholdChanged(double value)
        {
            // Low-confidence boxes are hidden, nothing is saved
            BoxesChanged?.Invoke(this, EventArgs.Empty);
        }

        public AnnotationEditorViewModel(
            Dataset dataset,
            IReadOnlyList<DatasetImageDto> images,
            int startIndex,
            IReadOnlyList<DatasetClassViewModel> classes)
        {
            _dataset = dataset;
            _images = images;
            Classes = classes;
            ActiveClass = classes.FirstOrDefault();
            // Clamps the start into range, e.g. start 50 with 10 images gives 9; with no images it
            // gives 0 and Current is null.
            Index = Math.Clamp(startIndex, 0, Math.Max(0, images.Count - 1));
            Load();
        }

        public IReadOnlyList<DatasetClassViewModel> Classes { get; }

        public event EventHandler BoxesChanged;

        public event EventHandler CloseRequested;

        /// <summary>
        /// Null only when the image list is empty, since Index is otherwise kept in range.
        /// </summary>
        public DatasetImageDto Current => Index < _images.Count ? _images[Index] : null;

        public IBrush BrushFor(int classId) =>
            Classes.FirstOrDefault(c => c.Id == classId)?.Brush ?? Brushes.Magenta;

        public string NameFor(int classId) =>
            Classes.FirstOrDefault(c => c.Id == classId)?.Name ?? "?";

        // Low-confidence detections are part of the image but invisible, so a
        // dataset can be cleaned without losing them.
        // Manual annotations have no confidence - they are always shown
        public bool IsHidden(EditableBox box) =>
            box.Confidence.HasValue && box.Confidence.Value < ConfidenceThreshold;

        // Boxes that cannot be trained - they are usually a misclick
        public bool IsTiny(EditableBox box) =>
            (box.Width * TypicalTrainingSize) < TinyBoxPixels ||
            (box.Height * TypicalTrainingSize) < TinyBoxPixels;

        /// <summary>
        /// Resets everything tied to the previous image first: undo history, boxes, selection and
        /// bitmap.
        /// </summary>
        private void Load()
        {
            _undo.Clear();
            _redo.Clear();
            Boxes.Clear();
            SelectedBox = null;
            var oldImage = Image;
            // Image is set to null before the old bitmap is disposed, so the view never holds a
            // disposed bitmap.
            Image = null;
            oldImage?.Dispose();

            var image = Current;

            if (image is null)
            {
                Title = "No images";
                Info = string.Empty;
                return;
            }

            foreach (var annotation in image.Annotations)
            {
                Boxes.Add(EditableBox.From(annotation));
            }

            State = image.State;

            // A file that fails to open is logged and leaves Image null, while the boxes and text
            // are still shown.
            try
            {
                using var stream = File.OpenRead(_dataset.ImagePath(image));
                Image = new Bitmap(stream);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Cannot open {0}", image.FileName);
            }

            UpdateText();
            BoxesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateText()
        {
            var image = Current;

            if (image is null)
            {
                return;
            }

            Title = $"{Index + 1} / {_images.Count}";

            var source = image.Source.Kind + (image.Source.CameraName is not null ? " · " + image.Source.CameraName : string.Empty);
            Info = $"{image.Width}x{image.Height} · {image.Split} · {source} · {StateLabel(State, Boxes.Count)}";

            // Width and Height are treated as fractions of the image: a width of 0.005 gives 0.005
            // * 560 = 2.8 pixels, below 4, so it counts as tiny.
            var tiny = Boxes.Where(IsTiny).Count();
            Warning = tiny > 0 ? $"{tiny} very small box(es) - probably a misclick" : null;
        }

        private static string StateLabel(ReviewState state, int boxes)
        {
            return state switch
            {
                ReviewState.Prefilled => "PREFILLED - check and press Enter",
                ReviewState.Reviewed => boxes == 0 ? "REVIEWED (negative)" : "REVIEWED",
                _ => "UNLABELLED",
            };
        }

        [RelayCommand]
        private void Next() => Go(Index + 1);

        [RelayCommand]
        private void Previous() => Go(Index - 1);

        private void Go(int index)
        {
            // Out-of-range or unchanged indices are ignored, so Next on the last image does
            // nothing.
            if (index < 0 || index >= _images.Count || index == Index)
            {
                return;
            }

            // Snapshot is taken before Load clears Boxes, so it holds the boxes as the user left
            // them.
            _previousImageBoxes = Boxes.Select(b => b.Clone()).ToList();

            Index = index;
            Load();
        }

        [RelayCommand]
        private void Close()
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        // Uncertain detections were hidden on purpose - accepting must not
        // silently save them
        [RelayCommand]
        private void MarkReviewed()
        {
            // Hidden boxes are dropped before saving. When the view then moves on, Load clears the
            // undo entry pushed here, so this removal stays undoable only on the last image.
            var visible = Boxes.Where(b => !IsHidden(b)).ToList();

            if (visible.Count != Boxes.Count)
            {
                PushUndo();
                Boxes.Clear();
                visible.ForEach(Boxes.Add);
            }

            Save(ReviewState.Reviewed);

            // Advances after accepting; on the last image it stays and only refreshes the state
            // label.
            if (Index < _images.Count - 1)
            {
                Go(Index + 1);
            }
            else
            {
                UpdateText();
            }
        }

        [RelayCommand]
        private void MarkNegative()
        {
            // After clearing, every box is visible (there are none), so MarkReviewed pushes no
            // second undo and saves an empty list, labelled "REVIEWED (negative)".
            PushUndo();
            Boxes.Clear();
            SelectedBox = null;
            MarkReviewed();
        }

        [RelayCommand]
        private void MarkUnlabelled()
        {
            // Keeps the current boxes and only changes the saved state.
            Save(ReviewState.Unlabelled);
            UpdateText();
        }

        public EditableBox AddBox(double x, double y, double w, double h)
        {
            PushUndo();

            // Class falls back from ActiveClass to the first class, and to 0 when there are no
            // classes.
            var box = new EditableBox
            {
                ClassId = ActiveClass?.Id ?? Classes.FirstOrDefault()?.Id ?? 0,
                X = x,
                Y = y,
                Width = w,
                Height = h,
            };

            Boxes.Add(box);
            SelectedBox = box;
            // Changed saves immediately, so a new box is persisted as soon as it is added.
            Changed();

            return box;
        }

        /// <summary>
        /// Called before an interactive change to the selected box, so undo restores the box as it
        /// was before the whole edit.
        /// </summary>
        public void BeginEdit()
        {
            PushUndo();
        }

        /// <summary>
        /// Pairs with BeginEdit; the edit itself is only saved here.
        /// </summary>
        public void EndEdit()
        {
            // A manually edited box is no longer a low-confidence detection
            if (SelectedBox is not null)
            {
                SelectedBox.Confidence = null;
            }

            Changed();
        }

        [RelayCommand]
        private void DeleteBox()
        {
            var box = SelectedBox;

            if (box is null)
            {
                return;
            }

            PushUndo();
            Boxes.Remove(box);
            // Selection moves to the last remaining box, or null when the list is empty.
            SelectedBox = Boxes.LastOrDefault();
            Changed();
        }

        [RelayCommand]
        private void SetClass(string hotkey)
        {
            // Hotkeys are 1-based: "1" picks Classes[0]; "0", non-numbers or numbers above the
            // class count are ignored.
            if (!int.TryParse(hotkey, out var number) || number < 1 || number > Classes.Count)
            {
                return;
            }

            ActiveClass = Classes[number - 1];

            var box = SelectedBox;

            // Setting ActiveClass usually reclasses the box already through OnActiveClassChanged.
            // This block covers the case where ActiveClass already had that value, so the hook was
            // not raised.
            if (box is not null && box.ClassId != ActiveClass.Id)
            {
                PushUndo();
                box.ClassId = ActiveClass.Id;
                box.Confidence = null;
                Changed();
            }
        }

        [RelayCommand]
        private void PastePreviousBoxes()
        {
            if (_previousImageBoxes is not { Count: > 0 })
            {
                return;
            }

            PushUndo();

            // Each paste clones again, so pasting twice doesn't add the same instances twice. The
            // boxes are added to the existing ones, not swapped in, and lose their confidence to
            // count as manual boxes.
            foreach (var box in _previousImageBoxes)
            {
                var pastedBox = box.Clone();
                pastedBox.Confidence = null;
                Boxes.Add(pastedBox);
            }

            Changed();
        }

        [RelayCommand]
        private void Undo()
        {
            if (_undo.Count == 0)
            {
                return;
            }

            // The current boxes go onto the redo stack before restoring, so Redo can return to
            // them.
            _redo.Push(Boxes.Select(b => b.Clone()).ToList());
            Restore(_undo.Pop());
        }

        [RelayCommand]
        private void Redo()
        {
            if (_redo.Count == 0)
            {
                return;
            }

            _undo.Push(Boxes.Select(b => b.Clone()).ToList());
            Restore(_redo.Pop());
        }

        /// <summary>
        /// Restored boxes are saved with the unchanged state, so undo also undoes the saved
        /// annotations.
        /// </summary>
        private void Restore(List<EditableBox> boxes)
        {
            Boxes.Clear();
            boxes.ForEach(Boxes.Add);
            SelectedBox = null;

            Save(State);
            UpdateText();
            BoxesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void PushUndo()
        {
            _undo.Push(Boxes.Select(b => b.Clone()).ToList());
            // A new edit starts a new branch, so the old redo snapshots no longer apply.
            _redo.Clear();
        }

        /// <summary>
        /// Common tail of every edit: persist, refresh the warning and label text, redraw.
        /// </summary>
        private void Changed()
        {
            Save(State);
            UpdateText();
            BoxesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Save(ReviewState state)
        {
            var image = Current;

            if (image is null)
            {
                return;
            }

            // State is set before writing, so the label and the saved record agree; the full box
            // list replaces the image's annotations.
            State = state;
            _dataset.SetAnnotations(image.Id, Boxes.Select(b => b.ToDto()).ToList(), state);
        }

        public void Dispose()
        {
            // Releases the shown bitmap the same way Load does, then ends by flushing the dataset.
            var oldImage = Image;
            Image = null;
            oldImage?.Dispose();

            _dataset.Flush();
        }
    }
}
