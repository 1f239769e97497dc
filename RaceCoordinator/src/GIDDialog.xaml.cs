/*
 * Walks a list of questionaires one question at a time. Each question control is shown in
 * QuestionHost and gets the action buttons and this dialog as its response handler. questionaire_
 * and question_ mark the current question, and ShowQuestion moves them past questions that need no
 * asking and past questionaires that have run out. A question answers by calling NextQuestion or
 * LastQuestionaire, which deactivate it before moving on. Passing the last questionaire sets
 * complete_ and closes the window; Cancel closes without setting it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;

namespace RaceCoordinator
{
    /// <summary>
    /// Guided setup: asks the questions of each questionaire in turn. A question's answer
    /// says whether to go on in its questionaire (skipping some) or move to the next one.
    /// </summary>
    public partial class GIDDialog : Window, GIDIQuestionResponseHandler
    {
        private object model_;
        private List<GIDQuestionaire> questionaires_;
        private int questionaire_;
        private int question_;
        private Hashtable actionButtons_;
        private bool complete_;

        public GIDDialog(object model, string title, List<GIDQuestionaire> questionaires)
        {
            model_ = model;
            questionaires_ = questionaires;
            InitializeComponent();
            Title = title;

            // Question controls look buttons up by these keys; for example, a spinner fetches
            // "more" to show the More button.
            actionButtons_ = new Hashtable();
            actionButtons_["yes"] = GID_DialogYes;
            actionButtons_["no"] = GID_DialogNo;
            actionButtons_["more"] = GID_DialogMore;
            GID_DialogCancel.Content = Localization.Get("GID_DialogCancel", "Cancel");

            // With an empty list, or no question that needs asking, this completes and closes the
            // window straight from the constructor.
            ShowQuestion();
        }

        private GIDIQuestion Current
        {
            get { return questionaires_[questionaire_].Questions[question_]; }
        }

        /** Shows the next question that needs asking, or ends when none is left */
        private void ShowQuestion()
        {
            // Example: with questionaires of 3 and 2 questions, at questionaire 0 and question 3,
            // the index is past the end, so it moves to questionaire 1 at question 0 and then
            // skips on while NeedsAsking is false.
            while (questionaire_ < questionaires_.Count)
            {
                if (question_ >= questionaires_[questionaire_].Questions.Count)
                {
                    questionaire_++;
                    question_ = 0;
                }
                else if (!Current.NeedsAsking())
                {
                    question_++;
                }
                else
                {
                    break;
                }
            }
            if (questionaire_ >= questionaires_.Count)
            {
                complete_ = true;
                QuestionHost.Content = null;
                Close();
                return;
            }

            GID_DialogYes.Content = Localization.Get("GID_DialogNext", "Next");
            GID_DialogNo.Content = Localization.Get("GID_DialogNo", "No");
            GID_DialogMore.Content = Localization.Get("GID_DialogMore", "More...");
            // Every question starts with only Next shown; its Active may show No or More again.
            GID_DialogNo.Visibility = Visibility.Hidden;
            GID_DialogMore.Visibility = Visibility.Hidden;
            QuestionHost.Content = Current;
            Current.Active(actionButtons_, this, true);
        }

        public void NextQuestion(bool yesSelected, bool continueQuestionaire, int skipQuestions)
        {
            // Deactivate runs before the indexes move, so Current is still the question that was
            // answered.
            Current.Deactivate(yesSelected);
            if (continueQuestionaire)
            {
                // A skip of 1 goes to the next question. A skip past the end, such as 5 in a
                // 4-question questionaire, ends that questionaire through ShowQuestion's index
                // check.
                question_ += skipQuestions;
            }
            else
            {
                questionaire_++;
                question_ = 0;
            }
            ShowQuestion();
        }

        /** Goes on with the last count questionaires (ends when already in them) */
        public void LastQuestionaire(bool yesSelected, int count)
        {
            Current.Deactivate(yesSelected);
            // Always moves at least one questionaire on. With 5 questionaires and count 2: from 1
            // it goes to 3, from 3 to 4, and from 4 to 5, which completes.
            questionaire_ = System.Math.Max(questionaire_ + 1, questionaires_.Count - count);
            question_ = 0;
            ShowQuestion();
        }

        /** True once every questionaire was gone through (not cancelled) */
        public bool QuestionsComplete()
        {
            return complete_;
        }

        private void YesCB(object sender, RoutedEventArgs e)
        {
            // The question decides whether to move on; it stays when, for example, its validator
            // rejects the value.
            Current.HandleYes();
        }

        private void NoCB(object sender, RoutedEventArgs e)
        {
            Current.HandleNo();
        }

        private void MoreCB(object sender, RoutedEventArgs e)
        {
            Current.HandleMore();
        }

        private void CancelCB(object sender, RoutedEventArgs e)
        {
            // complete_ stays false, so QuestionsComplete reports a cancel; values the questions
            // already wrote to the model are not undone here.
            Close();
        }
    }
}
