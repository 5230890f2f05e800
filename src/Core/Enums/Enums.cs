namespace OptiLanguageMaster.Core.Enums;

/// <summary>Whether a translatable unit is plain text or markup that must keep its tags.</summary>
public enum SegmentContentType { Text, Html }

public enum ContentNodeType { Page, Block, SharedBlock, InlineBlock }

/// <summary>How a block was reached from its page.</summary>
public enum BlockSource { Direct }

public enum TranslationJobStatus { Pending, Queued, Running, Completed, Failed, Cancelled }

public enum TranslationJobItemStatus { Pending, Completed, Cached, Failed }
