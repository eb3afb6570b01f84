/*
 * Immutable view models for a progress display. Boxes turn a met, missed or unknown target into
 * colors and an accessible name, cards group boxes under a title and date, and rows pair one or
 * two cards.
 */
using System.Collections.Generic;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

public sealed class ACTProgressBox
{
    /// <summary>
    /// A null meetsTarget gives a grey border with dark text and never adds a status to the spoken
    /// name. With speaksStatus, "80" that meets its target is read as "80, meets target".
    /// </summary>
    public ACTProgressBox(string text, bool? meetsTarget, bool speaksStatus)
    {
        Text = text;
        MeetsTarget = meetsTarget;
        BorderHex = meetsTarget switch
        {
            true => "#3FD000", // green
            false => "#C91600", // red
            null => "#999999", // incomplete box/date
        };
        TextHex = meetsTarget.HasValue ? BorderHex : "#333333";
        AccessibleName = speaksStatus && meetsTarget.HasValue
            ? $"{text}, {(meetsTarget.Value ? "meets target" : "below target")}" : text;
    }

    public string Text { get; }
    public bool? MeetsTarget { get; }
    public string BorderHex { get; }
    public string TextHex { get; }
    public string AccessibleName { get; }
}

public sealed class ACTProgressCard
{
    public ACTProgressCard(string id, string title, string dateText, IReadOnlyList<ACTProgressBox> boxes)
    {
        Id = id;
        Title = title;
        DateText = dateText;
        Boxes = boxes;
    }

    public string Id { get; }
    public string Title { get; }
    public string DateText { get; }
    public IReadOnlyList<ACTProgressBox> Boxes { get; }
}

public sealed class ACTProgressRow
{
    public ACTProgressRow(ACTProgressCard left, ACTProgressCard? right, bool singleColumn = false)
    {
        Left = left;
        Right = right;
        SingleColumn = singleColumn;
    }

    public ACTProgressCard Left { get; }
    public ACTProgressCard? Right { get; }
    public bool HasRight => Right != null;
    public bool SingleColumn { get; }
    /// <summary>
    /// A single-column row makes the left card span 3 columns instead of 1.
    /// </summary>
    public int LeftColumnSpan => SingleColumn ? 3 : 1;
}
