/*
 * Declares a model whose Create call reports success or failure as a bool.
 */
namespace RaceCoordinator
{
public interface IWIZModel
{
bool Create();
}
}
