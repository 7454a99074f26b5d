using System.Collections.Generic;
using TMPro;

namespace NormeNia
{
    // The text under each pin's icon: its name as the player reads it, with how many pins a merged
    // pin stands for; a cluster's leader shows none, since the cluster's names live on its panel.
    internal static class LabelTemplates
    {
        public static void Apply(List<Minimap.PinData> pins)
        {
            foreach (Minimap.PinData pin in pins)
            {
                TMP_Text label = pin?.m_NamePinData?.PinNameText;
                if (label == null)
                {
                    continue;
                }
                int merged = Crowding.MergedCount(pin);
                string text = Clusters.CountOf(pin) > 1 ? string.Empty
                    : Labels.Localize(pin.m_name ?? string.Empty) + (merged > 1 ? " x " + merged : string.Empty);
                // Assigned only when it differs, since each assignment rebuilds the text's mesh.
                if (label.text != text)
                {
                    label.text = text;
                }
            }
        }
    }
}
