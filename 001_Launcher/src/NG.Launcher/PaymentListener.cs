namespace NG.Launcher;

/// <summary>Поповнення NG coins (тексти pay_title, pay_header): діє лише поки гра запущена —
/// вікно гри ставить GameRunning на старті й знімає після виходу.</summary>
public static class PaymentListener
{
    public static bool GameRunning { get; set; }
}
