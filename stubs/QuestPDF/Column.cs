// A stand-in for QuestPDF (not served): Column, items stacked top to bottom, flowing across pages.

using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public sealed class ColumnDescriptor
    {
        internal readonly List<Slot> Items = new();
        internal float Gap;

        public void Spacing(float value) => Gap = value;

        public IContainer Item()
        {
            var slot = new Slot();
            Items.Add(slot);
            return slot;
        }
    }
}

namespace QuestPDF.Elements
{
    /// <summary>Draws as many items as fit; the next page goes on from the first item not finished.</summary>
    internal sealed class Column(Fluent.ColumnDescriptor d) : Element
    {
        private int _at;

        /// <summary>Lays out the items from the current one; draw, if given, gets each placed item.</summary>
        private Plan Flow(Ctx c, Size s, Action<Slot, float, Plan>? draw)
        {
            float y = 0, w = 0;
            var any = false;
            for (var i = _at; i < d.Items.Count; i++)
            {
                var top = any ? y + d.Gap : y;
                var p = d.Items[i].Measure(c, new(s.W, Math.Max(0, s.H - top)));
                if (p.Kind == Fit.Wrap || top + p.H > s.H + Plan.Epsilon) return any ? new(Fit.Partial, w, y) : Plan.Wrap;
                draw?.Invoke(d.Items[i], top, p);
                (y, w, any) = (top + p.H, Math.Max(w, p.W), true);
                if (p.Kind == Fit.Partial) return new(Fit.Partial, w, y);
                if (draw is not null) _at = i + 1;
            }
            return Plan.Full(w, y);
        }

        public override Plan Measure(Ctx c, Size s) => Flow(c, s, null);

        public override void Draw(Ctx c, Size s) => Flow(c, s, (item, y, p) => c.At(0, y, () => item.Draw(c, new(s.W, p.H))));

        public override void Reset()
        {
            _at = 0;
            foreach (var item in d.Items) item.Reset();
        }
    }
}
