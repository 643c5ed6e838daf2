/*
 * Immutable-by-convention data record tying an animation type and language to the video file path
 * that plays for them.
 */
using System;
using Bririlix.Configuration;
using Bririlix.Database;

namespace Bririlix.ViewModels
{
    public class EventAnimation
    {
        public AnimationType Type { get; set; }
        public LanguageType Language { get; set; }
        public string VideoPath { get; set; }

        public EventAnimation(AnimationType type, LanguageType lang, string path)
        {
            Type = type;
            Language= lang;
            VideoPath = path;
        }
    }
}
