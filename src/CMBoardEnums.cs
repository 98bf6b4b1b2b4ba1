/*
 * Defines board GPIO identifiers and LED states, where each state carries a Chinese display label
 * in its Description attribute.
 */
using System.ComponentModel;

namespace UniLib.Modules;

/// <summary>
/// Members have explicit numeric values, so casting one to int gives that number.
/// </summary>
public enum CMBoardGPIOID
{
    LED_BLUE = 6,
    LED_RED = 11,
    LED_GREEN = 26,
    BUZZER = 16
}

public enum CMBoardLedDef
{
    [Description("空闲")]
    Standby,
    [Description("等待就绪")]
    NotReady,
    [Description("就绪")]
    Ready,
    [Description("预运行")]
    PreRun,
    [Description("运行")]
    Run,
    [Description("炉膛门开")]
    OvenOpen,
    [Description("错误")]
    Error
}
