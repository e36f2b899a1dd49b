namespace TermitMc.Views;

/// <summary>What to do after a file transfer error.</summary>
public enum TransferErrorResult { Skip, SkipAll, Cancel }
