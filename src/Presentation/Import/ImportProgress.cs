using InvoiceAI.Presentation.Shared;

namespace InvoiceAI.Presentation.Import
{
    /// <summary>
    /// Состояния шагов индикатора готовности документа.
    /// </summary>
    internal static class ImportProgress
    {
        public const int StepCount = 4;

        /// <summary>
        /// После сохранения все шаги завершены. Иначе выполненные шаги отмечаются достигнутыми,
        /// первый невыполненный — текущим, остальные — предстоящими.
        /// </summary>
        public static StepState[] Of(
            bool hasContent,
            bool headerComplete,
            bool linesReady,
            bool saved)
        {
            // The header and lines steps count only once there is content. Saving is the fourth
            // step.
            bool[] selected =
            {
                hasContent,
                hasContent && headerComplete,
                hasContent && linesReady,
                saved
            };

            // Once saved, every step is done, whatever the other flags say.
            if (saved)
                return new[] { StepState.Done, StepState.Done, StepState.Done, StepState.Done };

            // Without saving, step 4 is false, so current is always found. Later steps can still
            // show as reached: content, no header, lines ready gives Reached, Current, Reached,
            // Upcoming.
            int current = System.Array.IndexOf(selected, false);
            var states = new StepState[StepCount];
            for (int i = 0; i < StepCount; i++)
            {
                states[i] = selected[i] ? StepState.Reached : i == current ? StepState.Current : StepState.Upcoming;
            }

            return states;
        }
    }
}
