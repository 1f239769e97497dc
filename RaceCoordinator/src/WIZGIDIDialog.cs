/*
 * Declares the parts of a yes/no questionnaire. Each GIDIQuestion decides whether it needs asking,
 * is activated with the action buttons and a response handler, and handles Yes, No and More. The
 * smaller interfaces let a question validate spinner or text input and supply int, text or bool
 * defaults.
 */
using System.Collections;

namespace RaceCoordinator
{
#region GIDI and GIDQuestions Interfaces
public interface GIDIQuestion
   {
   bool NeedsAsking();
   void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque);
   void Deactivate(bool yesSelected);
   void SetDefaults();
   void HandleYes();
   void HandleNo();
   void HandleMore();
   }
   
public interface GIDIQuestionResponseHandler
   {
   /// <summary>
   /// Passing skipQuestions lets an answer move past later questions instead of only to the next
   /// one.
   /// </summary>
   void NextQuestion(bool yesSelected, bool continueQuestionaire, int skipQuestions);
   void LastQuestionaire(bool yesSelected, int count);
   }

public interface GIDIDialogSpinnerValidator
   {
   bool Validate(double value);
   }

public interface GIDIIntDefault
   {
   int GetDefault();
   }

public interface GIDITextValidator
   {
   bool Validate(string configOption, string value);
   }
   
public interface GIDITextDefault
   {
   string GetDefault();
   }
   
public interface GIDIBoolDefault
   {
   bool GetDefault();
   }
   
public interface GIDIDialogTextValidator
   {
   bool Validate(string value);
   }
   
public interface GIDIDialogNeedsAsking
   {
   bool NeedsAsking();
   }
   
public interface GIDIMoreDialog
   {
   GIDMoreDialog Get();
   }
#endregion
} //namespace
