/*
 * An immutable tutorial step holding a step number, a kind, target and signal strings, and story
 * lines. The constructor turns null strings into empty ones and null lines into an empty array, so
 * readers never see null.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core
{
    public sealed class TutorialBeat
    {
        public TutorialBeat(int step, TutorialBeatKind kind, string target, string signal, params StoryLine[] lines)
        {
            Step = step;
            Kind = kind;
            Target = target ?? "";
            Signal = signal ?? "";
            Lines = lines ?? Array.Empty<StoryLine>();
        }

        public int Step {
            get;
        }

        public TutorialBeatKind Kind {
            get;
        }

        public string Target {
            get;
        }

        public string Signal {
            get;
        }

        public IReadOnlyList<StoryLine> Lines {
            get;
        }

    }
}
