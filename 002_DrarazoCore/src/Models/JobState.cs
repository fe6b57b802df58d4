/*
 * Has Created as its only state, which is also the default value.
 */
namespace Drarazo.Core.Models;

/// <summary>本地翻译任务的状态。</summary>
public enum JobState
{
    Created
}
