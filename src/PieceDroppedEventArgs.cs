/*
 * Carries one point, assigned only in the constructor and read-only to callers.
 */
using System.Windows;

namespace JIGPuzzles
{
    public class PieceDroppedEventArgs
    {
        public Point Position { get; private set; }

        public PieceDroppedEventArgs(Point pos) =>
            Position = pos;
    }
}
