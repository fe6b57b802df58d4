/*
 * Holds the Tianzheng enums; the colour names are aliases, so Green is AutoAccept, Yellow is
 * Review, and Red and Rejected are Reject.
 */
namespace Drarazo.Core.Models.Tianzheng;

/// <summary>识别结果的可信分级：绿（自动接受）、黄（待人工查看）、红（不写回）；Failed 为识别进程失败时的回退结果。</summary>
public enum TianzhengRecognitionStatus
{
    AutoAccept = 0,
    Green = AutoAccept,
    Review = 1,
    Yellow = Review,
    Reject = 2,
    Red = Reject,
    Rejected = Reject,
    Failed = 3
}

/// <summary>写回时生成的原生文字实体类型。</summary>
public enum TianzhengTargetEntityType { DBText, MText }

/// <summary>写回时对原笔画的备份方式。</summary>
public enum TianzhengBackupMode { MoveToBackupLayer }
