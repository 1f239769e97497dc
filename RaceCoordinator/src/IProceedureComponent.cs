/*
 * Declares what each wizard page exposes to ProceedureDialog: a key label, activation hook,
 * validity and dirty flags.
 */
namespace RaceCoordinator
{
public interface IProceedureComponent
{
string KeyText { get; }
void Activated();
bool IsValid { get; }
bool IsDirty { get; set; }
void SetManager(ProceedureDialog manager);
}
} //namespace RaceCoordinator
