/*
 * Loading screen branding: background image, company logo, accent colour and hints. Nullable
 * fields mean unset, and IsDataEmpty reports whether anything is set at all. The serializer reads
 * older data that stored hints as two parallel string lists and rebuilds them as hint objects.
 * Defaults holds fallback values, which this class does not apply itself.
 */
using System;
using ModestTree.Util;
using UnityEngine;
using System.Collections.Generic;
using ModestTree;

namespace ModestTree.Mellevo.Explorer
{
    public class WhiteLabelingData
    {
        public static class Defaults
        {
            public static Guid BackgroundImage = Guid.Empty;
            public static Guid CompanyLogo = Guid.Empty;
            public static Color AccentColor = new Color(0.976f, 0.729f, 0.176f);
            public static List<LoadingScreenHintData> Hints = new List<LoadingScreenHintData>();
        }

        public class Serializer : Serializer<WhiteLabelingData>
        {
            public override void SerializeConstructor(WhiteLabelingData value, ISerializationWriter writer)
            {
                writer.Write("BackgroundImageAssetKey", value.BackgroundImageAssetKey);
                writer.Write("CompanyLogoAssetKey", value.CompanyLogoAssetKey);
                writer.Write("AccentColor", value.AccentColor);
                writer.Write("Hints", value.Hints);
            }

            public override WhiteLabelingData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var wl = new WhiteLabelingData();
                wl.BackgroundImageAssetKey = reader.Read<Guid?>("BackgroundImageAssetKey");
                wl.CompanyLogoAssetKey = reader.Read<Guid?>("CompanyLogoAssetKey");
                wl.AccentColor = reader.Read<Color?>("AccentColor");
                // Before version 213, titles and texts are paired by position. The loop runs to
                // the longer list, and the missing side becomes null. For example, titles [A, B,
                // C] with texts [x] give three hints: (A, x), (B, null) and (C, null). Hints
                // already holds the empty list from its field initializer, so Add has a target.
                if (version < 213)
                {
                    var hintTitles = reader.Read<List<string>>("HintTitles");
                    var hintTexts = reader.Read<List<string>>("HintTexts");
                    for (int i = 0; i < Math.Max(hintTitles.Count, hintTexts.Count); i++)
                    {
                        var title = i < hintTitles.Count ? hintTitles[i] : null;
                        var text = i < hintTexts.Count ? hintTexts[i] : null;
                        var data = new LoadingScreenHintData()
                        {
                            Title = title,
                            Text = text
                        };
                        wl.Hints.Add(data);
                    }
                }
                else// Just read as normal
                {
                    // From version 213 on, the stored list replaces the initializer's list
                    // outright.
                    wl.Hints = reader.Read<List<LoadingScreenHintData>>("Hints");
                }

                return wl;
            }
        }

        public Guid? BackgroundImageAssetKey = null;
        public Guid? CompanyLogoAssetKey = null;
        public Color? AccentColor = null;
        public List<LoadingScreenHintData> Hints = new List<LoadingScreenHintData>();

        /// <summary>
        /// True only when no key, no colour and no hint is set. Hints.Count is read directly, so
        /// Hints must not be null.
        /// </summary>
        public bool IsDataEmpty()
        {
            return
                BackgroundImageAssetKey == null
                && CompanyLogoAssetKey == null
                && AccentColor == null
                && Hints.Count == 0;
        }
    }
}
