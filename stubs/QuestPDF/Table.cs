// A stand-in for QuestPDF (not served): Table, cells placed row by row, the header repeated on every page.

using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public sealed class TableDescriptor
    {
        internal readonly TableColumnsDefinitionDescriptor Columns = new();
        internal readonly TableCellDescriptor Head = new(), Body = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);
        public void Header(Action<TableCellDescriptor> handler) => handler(Head);
        public IContainer Cell() => Body.Cell();
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        /// <summary>Constant widths in points, or relative weights sharing what the constants leave.</summary>
        internal readonly List<(bool Relative, float Value)> Items = new();

        public void ConstantColumn(float width) => Items.Add((false, width));
        public void RelativeColumn(float weight = 1) => Items.Add((true, weight));
    }

    public sealed class TableCellDescriptor
    {
        internal readonly List<Slot> Cells = new();

        public IContainer Cell()
        {
            var slot = new Slot();
            Cells.Add(slot);
            return slot;
        }
    }
}

namespace QuestPDF.Elements
{
    /// <summary>
    /// Cells fill the columns in order, a row as tall as its tallest cell, every cell drawn the full row
    /// height so shading and borders meet. Rows do not split; a page takes the header and as many rows as fit.
    /// </summary>
    internal sealed class Table(Fluent.TableDescriptor d) : Element
    {
        private int _row;
        private int Count => d.Columns.Items.Count;
        private int Rows(List<Slot> cells) => Count == 0 ? 0 : (cells.Count + Count - 1) / Count;

        private float[] Widths(float width)
        {
            var cols = d.Columns.Items;
            var free = Math.Max(0, width - cols.Where(x => !x.Relative).Sum(x => x.Value));
            var weights = cols.Where(x => x.Relative).Sum(x => x.Value);
            return cols.Select(x => x.Relative ? free * x.Value / weights : x.Value).ToArray();
        }

        /// <summary>The height of one row, or null when a cell does not fit in the height left.</summary>
        private float? Height(Ctx c, List<Slot> cells, int row, float[] widths, float room)
        {
            float h = 0;
            for (var i = 0; i < Count && row * Count + i < cells.Count; i++)
            {
                var p = cells[row * Count + i].Measure(c, new(widths[i], room));
                if (p.Kind != Fit.Full) return null;
                h = Math.Max(h, p.H);
            }
            return h;
        }

        /// <summary>Lays out the header and the rows from the current one; draw, if given, gets each placed row.</summary>
        private Plan Flow(Ctx c, Size s, Action<List<Slot>, int, float, float>? draw)
        {
            var widths = Widths(s.W);
            var w = d.Columns.Items.Any(x => x.Relative) ? s.W : widths.Sum();
            float y = 0;
            for (var r = 0; r < Rows(d.Head.Cells); r++)
            {
                if (Height(c, d.Head.Cells, r, widths, s.H - y) is not { } h || y + h > s.H + Plan.Epsilon) return Plan.Wrap;
                draw?.Invoke(d.Head.Cells, r, y, h);
                y += h;
            }
            var rows = Rows(d.Body.Cells);
            for (var r = _row; r < rows; r++)
            {
                if (Height(c, d.Body.Cells, r, widths, s.H - y) is not { } h || y + h > s.H + Plan.Epsilon)
                    return r == _row ? Plan.Wrap : new(Fit.Partial, w, y);
                draw?.Invoke(d.Body.Cells, r, y, h);
                y += h;
            }
            return Plan.Full(w, y);
        }

        public override Plan Measure(Ctx c, Size s) => Flow(c, s, null);

        /// <summary>Right to left, the first column sits at the right edge.</summary>
        public override void Draw(Ctx c, Size s)
        {
            var widths = Widths(s.W);
            var done = _row;
            Flow(c, s, (cells, r, y, h) =>
            {
                float x = 0;
                for (var i = 0; i < Count && r * Count + i < cells.Count; i++)
                {
                    var (cell, w) = (cells[r * Count + i], widths[i]);
                    c.At(c.Rtl ? s.W - x - w : x, y, () => cell.Draw(c, new(w, h)));
                    x += w;
                }
                if (cells == d.Body.Cells) done = r + 1;
            });
            _row = done;
            foreach (var cell in d.Head.Cells) cell.Reset();
        }

        public override void Reset()
        {
            _row = 0;
            foreach (var cell in d.Head.Cells.Concat(d.Body.Cells)) cell.Reset();
        }
    }
}
