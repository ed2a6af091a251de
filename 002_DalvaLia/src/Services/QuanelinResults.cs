/*
 * Carries the settings and progress callback for a generation run and builds a progress snapshot
 * each time the run reports. The defaults are no cancellation, a report interval of 25, message
 * pumping on, all disciplines and ID-only metadata. The snapshot turns its counts into a clamped
 * percentage.
 */
using System;
using System.Threading;

namespace DalvaLia.Services
{
    internal sealed class QuanelinGenerationOptions
    {
        public QuanelinGenerationOptions()
        {
            CancellationToken = CancellationToken.None;
            ProgressInterval = 25;
            PumpRhinoMessages = true;
            DisciplineFilter = QuanelinGenerationDisciplineFilter.All;
            MetadataMode = QuanelinMetadataMode.IdOnly;
        }

        public CancellationToken CancellationToken { get; set; }
        public Action<QuanelinGenerationProgress> Progress { get; set; }
        public int ProgressInterval { get; set; }
        public bool PumpRhinoMessages { get; set; }
        public QuanelinGenerationDisciplineFilter DisciplineFilter { get; set; }
        public QuanelinMetadataMode MetadataMode { get; set; }

        public void ThrowIfCancellationRequested()
        {
            CancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Copies the delegate to a local so a handler cleared between the check and the call is
        /// not invoked as null. With no handler attached, no snapshot is allocated.
        /// </summary>
        public void Report(int processed, int total, int created, int skipped, string currentElementName)
        {
            var handler = Progress;
            if (handler == null) return;
            handler(new QuanelinGenerationProgress
            {
                Processed = processed,
                Total = total,
                Created = created,
                Skipped = skipped,
                CurrentElementName = currentElementName
            });
        }
    }

    internal sealed class QuanelinGenerationProgress
    {
        public int Processed { get; set; }
        public int Total { get; set; }
        public int Created { get; set; }
        public int Skipped { get; set; }
        public string CurrentElementName { get; set; }

        /// <summary>
        /// Math.Round rounds halves to even: 3 of 8 gives 37.5, which becomes 38, and 1 of 8 gives
        /// 12.5, which becomes 12. A Total of zero or less gives 0, and an out-of-range Processed
        /// is clamped into 0 to 100.
        /// </summary>
        public int Percent
        {
            get
            {
                if (Total <= 0) return 0;
                var value = (int)Math.Round(Processed * 100.0 / Total);
                if (value < 0) return 0;
                if (value > 100) return 100;
                return value;
            }
        }
    }
}
