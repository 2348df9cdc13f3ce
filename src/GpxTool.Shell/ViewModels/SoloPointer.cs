using System.Linq;

namespace GpxTool.Shell.ViewModels
{
    public sealed class SoloPointer
    {
        // How long a press must be held, without moving, to count as held.
        public static readonly TimeSpan Hold = TimeSpan.FromMilliseconds(400);

        private bool _acting;
        private int _caret;
        private SoloDrawn _lastDrawn;

        // Whether the button is down: a drag or a release is only taken from one.
        public bool Holding { get; private set; }

        // A press. An even click count keeps the earlier press and hands back what was drawn before
        // it; otherwise the hit, the modifier and the caret are stored.
        public SoloDecision Press(SoloHit hit, int clicks, bool modifier, int caret)
        {
            // The drawing is taken and cleared on every press, so it is handed back at most once,
            // and an odd click count discards it.
            var owed = _lastDrawn;
            _lastDrawn = SoloDrawn.Nothing;
            Holding = true;
            if (clicks % 2 == 0)
            {
                _acting = true;
                // The earlier press is kept, so a double click acts on what the first click hit.
                // If that hit was empty, the owed drawing is dropped too.
                return _pressed.Kind != SoloHitKind.Empty
                    ? new SoloDecision(SoloAct.None, -1, owed)
                    : default;
            }
            _pressed = hit;
            _acting = modifier;
            _caret = caret;
            return default;
        }

        // A drag. A point under an acting press, or the caret, is moved; a line under an acting
        // press is dragged; anything else draws freehand.
        public SoloDecision Dragged()
        {
            if (!Holding) return default;
            // A press on a point whose list holds the caret drags the caret even without the
            // modifier.
            if ((_acting && _pressed.Kind == SoloHitKind.Point) || OnCaret())
            {
                // Clearing Holding makes later drags, holds and releases return nothing while the
                // point is moved. Freehand keeps it set, so each drag keeps drawing.
                Holding = false;
                return new SoloDecision(SoloAct.DragPoint, _acting ? _pressed.Index : _caret, SoloDrawn.Nothing);
            }
            if (_acting && _pressed.Kind == SoloHitKind.Line)
            {
                Holding = false;
                return new SoloDecision(SoloAct.DragLine, _pressed.Index, SoloDrawn.Nothing);
            }
            return new SoloDecision(SoloAct.Freehand, -1, SoloDrawn.Nothing);
        }

        // Held long enough and still: a press on a point starts moving it.
        public SoloDecision Held()
        {
            if (!Holding || _pressed.Kind != SoloHitKind.Point) return default;
            Holding = false;
            return new SoloDecision(SoloAct.DragPoint, _pressed.Index, SoloDrawn.Nothing);
        }

        // Drops the stored press and its acting state.
        public void Forget()
        {
            _pressed = SoloHit.Empty;
            _acting = false;
        }

        // A release. Without acting it draws; otherwise a point sets the caret and a line is acted on.
        public SoloDecision Released()
        {
            if (!Holding) return default;
            Holding = false;
            if (!_acting) return new SoloDecision(SoloAct.Draw, -1, SoloDrawn.Nothing);
            return _pressed.Kind switch
            {
                SoloHitKind.Point => new SoloDecision(SoloAct.Caret, Cycled(), SoloDrawn.Nothing),
                SoloHitKind.Line => new SoloDecision(SoloAct.OnLine, _pressed.Index, SoloDrawn.Nothing),
                _ => default,
            };
        }

        // Splits the near points into runs of consecutive indices and gives, for each run, the index
        // of its nearest point.
        public static int[] Passes(IEnumerable<(int index, double distance)> near)
        {
            var points = near.OrderBy(n => n.index).ToList();
            // Index minus sorted position is the same within a run of consecutive indices. For
            // example, 3,4,5,9,10 give keys 3,3,3,6,6, which is two runs. Empty input gives an
            // empty array.
            return points.GroupBy(n => n.index - points.IndexOf(n))
                .Select(pass => pass.MinBy(n => n.distance).index)
                .ToArray();
        }

        // What was drawn, handed back by the next press with an even click count.
        public void Drew(SoloDrawn drawn) => _lastDrawn = drawn;

        private bool OnCaret()
            => _pressed is { Kind: SoloHitKind.Point, Here: { } here } && here.Contains(_caret);

        // Steps the caret to the first listed point after it, wrapping to the first; a press whose
        // list does not hold the caret keeps its own point.
        private int Cycled()
        {
            var here = _pressed.Here;
            if (here is not { Length: > 1 } || !here.Contains(_caret)) return _pressed.Index;
            // If no listed point comes after the caret, FindIndex gives -1 and we wrap. With 2,5,8
            // and caret 5 the result is 8; with caret 8 it is 2.
            var next = Array.FindIndex(here, i => i > _caret);
            return here[next < 0 ? 0 : next];
        }

        private SoloHit _pressed = SoloHit.Empty;
    }
}
