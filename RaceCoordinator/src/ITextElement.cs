/*
 * Declares a display field whose text, brushes, enabled and visible state can be set, and whose
 * layout hints can be read.
 */
using System.Windows.Media;

namespace RaceCoordinator
{
public interface ITextElement
   {
   void Set(string text);
   void Background(Brush brush);
   void FontColor(Brush brush);
   string Name();
   void Enable(bool enable);
   void Visible(bool visible);
   int GetRow();
   int GetIndex();
   bool GetReverse();
   int GetDecimals(int defaultValue);
   }
}
