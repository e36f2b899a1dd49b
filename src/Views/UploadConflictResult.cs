namespace TermitMc.Views;

/// <summary>What to do when an upload target already exists.</summary>
public enum UploadConflictResult { Replace, Skip, ReplaceAll, SkipAll, Cancel }
