using InvoiceAI.Domain;

namespace InvoiceAI.Application.Feedback
{
    /// <summary>
    /// Maps what a line ended up as onto the statistic's vocabulary.
    /// </summary>
    /// <remarks>
    /// <para>What the form recorded when the operator chose is the truth. When the recorded choice
    /// decides nothing, there is nothing to send.</para>
    /// <para>With no recorded choice the line is classified from where the operator left it.</para>
    /// </remarks>
    public static class DecisionClassifier
    {
        /// <summary>
        /// The decision a line is worth to the statistic, or none when it is worth nothing.
        /// </summary>
        public static ClassifiedDecision Classify(ParsedLine line)
        {
            // Lines with no product, crossed out or added by hand are worth nothing. The null
            // check lets callers pass any line unguarded.
            if (line == null || !line.MatchedProductId.HasValue || line.CrossedOut || line.AddedByOperator)
            {
                return null;
            }

            var choice = line.OperatorChoice;
            // A recorded choice with an Unknown channel is not trusted over the line's state, so
            // it falls through to the checks below.
            if (choice != null && choice.Channel != ChoiceChannel.Unknown)
            {
                return ClassifyChoice(choice);
            }

            // A learned match outranks the suggestion list: the matcher placed it, whatever the
            // list says.
            if (line.LearnedMatch)
            {
                return new ClassifiedDecision(MatchDecision.AcceptedMemory);
            }

            var suggestion = line.Suggestions != null && line.Suggestions.Count > 0
                ? line.Suggestions[0]
                : null;
            // With no recorded choice, a product other than the top suggestion has no known
            // channel, so the line is dropped rather than guessed at.
            if (suggestion == null || suggestion.ProductId != line.MatchedProductId.Value)
            {
                return null;
            }
            if (suggestion.Ready)
            {
                return new ClassifiedDecision(MatchDecision.AcceptedReady);
            }
            // A top suggestion that needed review counts only once the operator confirmed it.
            return line.Confirmed ? new ClassifiedDecision(MatchDecision.ConfirmedReview) : null;
        }

        private static ClassifiedDecision ClassifyChoice(OperatorChoice choice)
        {
            switch (choice.Channel)
            {
                case ChoiceChannel.List:
                    // A missing, zero or negative rank names no position in a 1-based list, so the
                    // line is dropped.
                    return choice.Rank.HasValue && choice.Rank.Value > 0
                        ? new ClassifiedDecision(MatchDecision.PickedFromList, choice.Rank.Value)
                        : null;
                case ChoiceChannel.Search:
                    return new ClassifiedDecision(MatchDecision.PickedBySearch);
                case ChoiceChannel.Created:
                    return new ClassifiedDecision(MatchDecision.CreatedProduct);
                default:
                    return null;
            }
        }
    }
}
