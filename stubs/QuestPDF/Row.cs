// A stand-in for QuestPDF (not served): Row, items side by side in the content direction.

using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public sealed class RowDescriptor
    {
        /// <summary>Kind: 'c' constant width, 'r' relative weight, 'a' the content's own width.</summary>
        internal readonly List<(char Kind, float Value, Slot Slot)> Items = new();
        internal float Gap;

        public void Spacing(float value) => Gap = value;

        private IContainer Add(char kind, float value)
        {
            var slot = new Slot();
            Items.Add((kind, value, slot));
            return slot;
        }

        public IContainer ConstantItem(float width) => Add('c', width);
        public IContainer RelativeItem() => Add('r', 1);
        public IContainer AutoItem() => Add('a', 0);
    }
}

namespace QuestPDF.Elements
{
    /// <summary>One line of items, as tall as the tallest; it does not split across pages.</summary>
    internal sealed class Row(Fluent.RowDescriptor d) : Element
    {
        private float[] Widths(Ctx c, Size s)
        {
            var widths = d.Items.Select(i => i.Kind switch
            {
                'c' => i.Value,
                'a' => i.Slot.Measure(c, s) is { Kind: not Fit.Wrap } p ? p.W : 0,
                _ => 0f,
            }).ToArray();
            var weights = d.Items.Where(i => i.Kind == 'r').Sum(i => i.Value);
            var free = Math.Max(0, s.W - widths.Sum() - d.Gap * Math.Max(0, d.Items.Count - 1));
            for (var i = 0; i < widths.Length; i++)
                if (d.Items[i].Kind == 'r') widths[i] = free * d.Items[i].Value / weights;
            return widths;
        }

        public override Plan Measure(Ctx c, Size s)
        {
            var widths = Widths(c, s);
            float h = 0;
            for (var i = 0; i < widths.Length; i++)
            {
                var p = d.Items[i].Slot.Measure(c, new(widths[i], s.H));
                if (p.Kind != Fit.Full) return Plan.Wrap;
                h = Math.Max(h, p.H);
            }
            var w = d.Items.Any(i => i.Kind == 'r') ? s.W : widths.Sum() + d.Gap * Math.Max(0, widths.Length - 1);
            return Plan.Full(w, h);
        }

        /// <summary>Items are drawn the full row height; right to left, the first item sits at the right edge.</summary>
        public override void Draw(Ctx c, Size s)
        {
            var widths = Widths(c, s);
            float x = 0;
            for (var i = 0; i < widths.Length; i++)
            {
                var (item, w) = (d.Items[i].Slot, widths[i]);
                c.At(c.Rtl ? s.W - x - w : x, 0, () => item.Draw(c, new(w, s.H)));
                x += w + d.Gap;
            }
        }

        public override void Reset()
        {
            foreach (var i in d.Items) i.Slot.Reset();
        }
    }
}
