/*
 * Defines the countdown's time units, visual styles, run states and the five colour swatches its
 * palette editor can select.
 */
namespace SOLLERIA.Core;

public enum CountdownUnit
{
    Seconds = 0,
    Minutes = 1,
    Hours = 2,
}

public enum CountdownStyle
{
    Cute = 0,
    Cyan = 1,
    Clean = 2,
    Bold = 3,
}

/// <summary>
/// Members have implicit values 0 to 3 in declared order.
/// </summary>
public enum CountdownState { Idle, Running, Paused, Expired }

/// <summary>Which colour swatch the countdown palette editor is editing.</summary>
public enum CountdownColorChannel
{
    Digit = 0,
    Plate = 1,
    Frame = 2,
    Stroke = 3,
    Glow = 4,
}
