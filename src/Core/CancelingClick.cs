using System;

namespace AskaConfigForge.Core
{
    // A click that canceled something keeps its button held down — the same press tearing a pop-up down
    // reaches whatever is under the cursor once the pop-up is gone — and so is not a swallowed click, but
    // must still not begin a drag-to-spin.
    public sealed class CancelingClick
    {
        private object _owner;
        private int _button;

        public void Canceled(object owner, int button)
        {
            _owner = owner;
            _button = button;
            _forgetFrame = -1;
        }

        public void Track(int frame, Func<int, bool> isButtonHeld)
        {
            if (_owner == null) return;

            // One frame after the release, rather than on it: the game samples the same Click events this
            // filter does, and when it forgets this record before ITS mouse-up handling has run, that
            // handling spins the viewer on the release — the whole click spin, which lingers.
            if (_forgetFrame >= 0 && frame >= _forgetFrame)
                _owner = null;
            else if (_forgetFrame < 0 && !isButtonHeld(_button))
                _forgetFrame = frame + 1;
        }

        public void Forget() => _owner = null;

        public bool IsFrom(object owner) => _owner != null && _owner == owner;

        private int _forgetFrame = -1;
    }
}
