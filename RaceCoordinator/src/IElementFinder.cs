/*
 * Declares a lookup that finds an element by name and returns it untyped, as object.
 */
namespace RaceCoordinator
{
public interface IElementFinder
   {
   object FindElementByName(string name);
   }
}
