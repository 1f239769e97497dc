/*
 * Declares callbacks for a token-by-token JSON reader: array and object bounds, plus string, null,
 * boolean and number values.
 */
namespace RaceCoordinator
{
public interface HCJSONTokenHandler
{
void beginArray();
void endArray();
void beginObject();
void endObject();
void pushString(string value);
void pushNull();
void pushBoolean(bool b);
void pushNumber(double number);
}
}
