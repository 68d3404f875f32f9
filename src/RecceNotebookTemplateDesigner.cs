using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using static RecceNotesPcViewerEditor.RecceNotebookGraphicalEditingService;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// The notebook template designer. The elements of one note kind are boxes, keyed by element name,
/// on a 0..1 canvas that stands for a note slot: a box is centred on its anchor and sized by its
/// scale percent. Dragging snaps to guides and on drop pushes neighbours or is undone; a window
/// selects; the corner handle scales the selection; "Espaçar igual" evens the gaps. Each change is
/// written to the settings' TemplateItems as anchored items and handed to save, which stores the
/// settings locally and recomposes the pages.
/// </summary>
internal sealed class RecceNotebookTemplateDesigner : DockPanel
{
    private const double CanvasWidth = 640, CanvasHeight = 240, HandleSize = 14, ColumnWidth = .2;
    private static readonly double[] ColumnCentres = [.1, .3, .5, .7, .9];
    // Elements that never share a note are designed apart, so their default places don't collide.
    private static readonly (string Label, RecceNotebookElement[] Elements)[] Kinds =
    [
        ("Nota", [RecceNotebookElement.Grade, RecceNotebookElement.Suffix1, RecceNotebookElement.Suffix2, RecceNotebookElement.Suffix3, RecceNotebookElement.Distance, RecceNotebookElement.AdditionalText]),
        ("Partida", [RecceNotebookElement.Start, RecceNotebookElement.StartSymbol, RecceNotebookElement.Distance, RecceNotebookElement.AdditionalText]),
        ("Chegada", [RecceNotebookElement.Finish, RecceNotebookElement.FinishSymbol, RecceNotebookElement.Distance, RecceNotebookElement.AdditionalText])
    ];

    private enum Gesture { None, Move, Resize, Window }

    private readonly Func<RecceNotebookSettings?> _settings;
    private readonly Action<RecceNotebookSettings> _save;
    private readonly Canvas _canvas = new() { Width = CanvasWidth, Height = CanvasHeight, Background = Brushes.White, ClipToBounds = true };
    private readonly ComboBox _kind = new() { Width = 110, Margin = new Thickness(4) };
    private readonly CheckBox _snap = new() { Content = "Guias", IsChecked = true, Margin = new Thickness(8, 4, 4, 4), VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox _push = new() { Content = "Empurrar vizinhos", IsChecked = true, Margin = new Thickness(8, 4, 4, 4), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = new() { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, Box> _startBoxes = [];
    private Dictionary<string, Box>? _preview;
    private Gesture _gesture;
    private Point _start;
    private string _primary = string.Empty;
    private Box? _window;
    private double? _verticalGuide, _horizontalGuide;

    internal RecceNotebookTemplateDesigner(Func<RecceNotebookSettings?> settings, Action<RecceNotebookSettings> save)
    {
        _settings = settings;
        _save = save;
        foreach (var kind in Kinds) _kind.Items.Add(kind.Label);
        _kind.SelectedIndex = 0;
        _kind.SelectionChanged += (_, _) => { _selected.Clear(); Redraw(); };
        var equalGaps = new Button { Content = "Espaçar igual", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(8, 4, 4, 4) };
        equalGaps.Click += (_, _) => EqualGaps();
        var toolbar = new WrapPanel();
        toolbar.Children.Add(_kind);
        toolbar.Children.Add(_snap);
        toolbar.Children.Add(_push);
        toolbar.Children.Add(equalGaps);
        SetDock(toolbar, Dock.Top);
        SetDock(_status, Dock.Bottom);
        Children.Add(toolbar);
        Children.Add(_status);
        // The canvas shrinks to the room it is given; mouse positions stay in canvas units.
        Children.Add(new Viewbox { StretchDirection = StretchDirection.DownOnly, VerticalAlignment = VerticalAlignment.Top, Child = new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(4), Child = _canvas } });
        _canvas.MouseLeftButtonDown += Canvas_MouseLeftButtonDown;
        _canvas.MouseMove += Canvas_MouseMove;
        _canvas.MouseLeftButtonUp += Canvas_MouseLeftButtonUp;
        IsVisibleChanged += (_, _) => Redraw();
        Redraw();
    }

    /// <summary>
    /// Anchored items are centred on AnchorX/AnchorY; flow items on their column and lane, as the
    /// page draws them. The box is a column wide and a lane high, times the scale percent.
    /// </summary>
    private static Box BoxOf(RecceNotebookElement element, RecceNotebookTemplateItem item)
    {
        var laneHeight = item.Lane == RecceNotebookLane.Middle ? .6 : .2;
        var (x, y) = item.PlacementMode == RecceNotebookPlacementMode.Anchored
            ? (item.AnchorX, item.AnchorY)
            : (Math.Clamp(item.Column, 0, 4) * ColumnWidth + ColumnWidth / 2,
               (item.Lane switch { RecceNotebookLane.Top => .1, RecceNotebookLane.Bottom => .9, _ => .5 }) + Math.Clamp(item.VerticalOffset, -1, 1) * laneHeight / 2);
        var width = ColumnWidth * item.ScalePercent;
        var height = laneHeight * item.ScalePercent;
        return new Box(element.ToString(), x - width / 2, y - height / 2, width, height);
    }

    private static double PercentOf(Box box) => box.Width / ColumnWidth;

    private static Box Resized(Box box, double percent)
    {
        var factor = percent / PercentOf(box);
        return box with { X = box.CenterX - box.Width * factor / 2, Y = box.CenterY - box.Height * factor / 2, Width = box.Width * factor, Height = box.Height * factor };
    }

    private Dictionary<string, Box> CurrentBoxes(RecceNotebookSettings settings) =>
        Kinds[Math.Max(0, _kind.SelectedIndex)].Elements.ToDictionary(element => element.ToString(), element => BoxOf(element, settings.TemplateFor(element)), StringComparer.OrdinalIgnoreCase);

    private Point Normalized(MouseEventArgs e)
    {
        var point = e.GetPosition(_canvas);
        return new Point(point.X / CanvasWidth, point.Y / CanvasHeight);
    }

    private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_settings() is not { } settings) return;
        _startBoxes = CurrentBoxes(settings);
        _start = Normalized(e);
        var handleWidth = HandleSize / CanvasWidth;
        var handleHeight = HandleSize / CanvasHeight;
        var handle = _startBoxes.Values.FirstOrDefault(box => _selected.Contains(box.Key) && Math.Abs(_start.X - box.Right) <= handleWidth && Math.Abs(_start.Y - box.Bottom) <= handleHeight);
        var hit = _startBoxes.Values.LastOrDefault(box => _start.X >= box.X && _start.X <= box.Right && _start.Y >= box.Y && _start.Y <= box.Bottom);
        var toggle = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        if (handle != null)
        {
            (_gesture, _primary) = (Gesture.Resize, handle.Key);
        }
        else if (hit != null)
        {
            if (toggle && _selected.Remove(hit.Key)) { Redraw(); return; }
            if (!toggle && !_selected.Contains(hit.Key)) _selected.Clear();
            _selected.Add(hit.Key);
            (_gesture, _primary) = (Gesture.Move, hit.Key);
        }
        else
        {
            if (!toggle) _selected.Clear();
            _gesture = Gesture.Window;
        }
        _canvas.CaptureMouse();
        Redraw();
    }

    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_gesture == Gesture.None) return;
        var point = Normalized(e);
        if (_gesture == Gesture.Window)
        {
            _window = new Box(string.Empty, Math.Min(_start.X, point.X), Math.Min(_start.Y, point.Y), Math.Abs(point.X - _start.X), Math.Abs(point.Y - _start.Y));
        }
        else if (_gesture == Gesture.Move)
        {
            var primary = _startBoxes[_primary] with { X = _startBoxes[_primary].X + point.X - _start.X, Y = _startBoxes[_primary].Y + point.Y - _start.Y };
            var enabled = _snap.IsChecked == true;
            // The centre snaps to the column centres and to the top, middle and bottom of the slot;
            // then the edges snap to the other boxes, which wins where it finds a guide.
            var centre = Snap(primary.CenterX, primary.CenterY, enabled, ColumnCentres);
            primary = primary with { X = centre.X - primary.Width / 2, Y = centre.Y - primary.Height / 2 };
            var snapped = SnapBox(primary, _startBoxes.Values.Where(box => !_selected.Contains(box.Key)), enabled);
            _verticalGuide = snapped.VerticalGuide ?? (centre.SnappedX ? centre.X : null);
            _horizontalGuide = snapped.HorizontalGuide ?? (centre.SnappedY ? centre.Y : null);
            var deltaX = snapped.Box.X - _startBoxes[_primary].X;
            var deltaY = snapped.Box.Y - _startBoxes[_primary].Y;
            _preview = _startBoxes.Values.ToDictionary(box => box.Key, box => _selected.Contains(box.Key) ? box with { X = box.X + deltaX, Y = box.Y + deltaY } : box, StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            // The primary box scales about its anchor by the pointer's distance from it; the other
            // selected boxes keep their size relative to it.
            var primary = _startBoxes[_primary];
            var factor = Math.Max((point.X - primary.CenterX) / (primary.Width / 2), (point.Y - primary.CenterY) / (primary.Height / 2));
            var target = _selected.Count == 1 ? Scale(PercentOf(primary), factor) : CommonScaleTarget(PercentOf(primary), factor);
            _preview = _startBoxes.Values.ToDictionary(box => box.Key, box => !_selected.Contains(box.Key) ? box
                : Resized(box, box.Key.Equals(_primary, StringComparison.OrdinalIgnoreCase) ? target : Scale(PercentOf(box), target / PercentOf(primary))), StringComparer.OrdinalIgnoreCase);
        }
        Redraw();
    }

    private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var (gesture, preview, window) = (_gesture, _preview, _window);
        (_gesture, _preview, _window, _verticalGuide, _horizontalGuide) = (Gesture.None, null, null, null, null);
        _canvas.ReleaseMouseCapture();
        if (gesture == Gesture.Window && window != null)
        {
            foreach (var key in SelectWindow(window, _startBoxes.Values)) _selected.Add(key);
        }
        else if (gesture == Gesture.Move && preview != null)
        {
            var end = Normalized(e);
            var result = ResolveDirectionalPush(preview.Values, _selected, end.X - _start.X, end.Y - _start.Y, _push.IsChecked == true);
            if (Report(result, "Não há espaço livre aqui: a deslocação foi anulada.")) Commit(result.Boxes);
        }
        else if (gesture == Gesture.Resize && preview != null)
        {
            var result = ResolveOverlaps(preview.Values, _selected);
            if (Report(result, "Não há espaço para este tamanho: a escala foi anulada.")) Commit(result.Boxes);
        }
        Redraw();
    }

    /// <summary>
    /// The selected boxes, left to right, each placed after the one before it at their mean gap.
    /// </summary>
    private void EqualGaps()
    {
        if (_settings() is not { } settings) return;
        _startBoxes = CurrentBoxes(settings);
        var row = _startBoxes.Values.Where(box => _selected.Contains(box.Key)).OrderBy(box => box.X).ToList();
        if (row.Count < 3)
        {
            _status.Text = "Selecione pelo menos três elementos.";
            return;
        }
        var relations = row.Skip(1).Select((box, index) => new RelativePlacement(box.Key, row[index].Key, box.X - row[index].Right)).ToList();
        var result = ApplyCommonRelativeGap(_startBoxes.Values, relations, relations.Average(relation => relation.Gap));
        if (Report(result, "Os elementos selecionados não cabem com um espaço comum.")) Commit(result.Boxes);
        Redraw();
    }

    private bool Report(LayoutResult result, string failure)
    {
        _status.Text = result.Success ? string.Empty : failure;
        return result.Success;
    }

    /// <summary>
    /// Every box that changed becomes an anchored item at its centre, with its scale percent.
    /// </summary>
    private void Commit(IReadOnlyDictionary<string, Box> boxes)
    {
        if (_settings() is not { } settings) return;
        var items = new Dictionary<RecceNotebookElement, RecceNotebookTemplateItem>(settings.TemplateItems);
        foreach (var box in boxes.Values.Where(box => box != _startBoxes[box.Key]))
        {
            var element = Enum.Parse<RecceNotebookElement>(box.Key);
            items[element] = settings.TemplateFor(element) with
            {
                PlacementMode = RecceNotebookPlacementMode.Anchored,
                AnchorX = box.CenterX,
                AnchorY = box.CenterY,
                ScalePercent = Math.Clamp(PercentOf(box), .1, 1)
            };
        }
        _save(settings with { TemplateItems = items });
    }

    private void Redraw()
    {
        _canvas.Children.Clear();
        if (_settings() is not { } settings)
        {
            _status.Text = "Sem notas para compor.";
            return;
        }
        var boxes = _preview ?? CurrentBoxes(settings);
        foreach (var column in new[] { .2, .4, .6, .8 }) AddLine(column, 0, column, 1, Brushes.Gainsboro);
        foreach (var lane in new[] { .2, .8 }) AddLine(0, lane, 1, lane, Brushes.Gainsboro);
        foreach (var box in boxes.Values)
        {
            var element = Enum.Parse<RecceNotebookElement>(box.Key);
            var selected = _selected.Contains(box.Key);
            var colliding = selected && _gesture == Gesture.Move && Intersects(box, boxes.Values.Where(other => !_selected.Contains(other.Key)));
            var color = settings.TemplateFor(element).Color;
            var border = new Border
            {
                Width = box.Width * CanvasWidth,
                Height = box.Height * CanvasHeight,
                Background = new SolidColorBrush(Color.FromArgb(48, color.R, color.G, color.B)),
                BorderBrush = colliding ? Brushes.Red : selected ? Brushes.DodgerBlue : new SolidColorBrush(color),
                BorderThickness = new Thickness(selected ? 2 : 1),
                Child = new TextBlock { Text = box.Key, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            Add(border, box.X, box.Y);
            if (selected) Add(new Rectangle { Width = HandleSize, Height = HandleSize, Fill = Brushes.DodgerBlue }, box.Right, box.Bottom, HandleSize / 2);
        }
        if (_verticalGuide is { } x) AddLine(x, 0, x, 1, Brushes.Magenta);
        if (_horizontalGuide is { } y) AddLine(0, y, 1, y, Brushes.Magenta);
        if (_window != null)
            Add(new Rectangle { Width = _window.Width * CanvasWidth, Height = _window.Height * CanvasHeight, Stroke = Brushes.DodgerBlue, StrokeDashArray = [4, 2] }, _window.X, _window.Y);
    }

    private void Add(UIElement element, double x, double y, double offset = 0)
    {
        Canvas.SetLeft(element, x * CanvasWidth - offset);
        Canvas.SetTop(element, y * CanvasHeight - offset);
        _canvas.Children.Add(element);
    }

    private void AddLine(double x1, double y1, double x2, double y2, Brush brush) =>
        _canvas.Children.Add(new Line { X1 = x1 * CanvasWidth, Y1 = y1 * CanvasHeight, X2 = x2 * CanvasWidth, Y2 = y2 * CanvasHeight, Stroke = brush, StrokeThickness = 1 });
}
