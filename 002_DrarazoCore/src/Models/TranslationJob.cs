using System;
using System.Collections.Generic;

namespace Drarazo.Core.Models;

/// <summary>
/// Represents a local translation job: text extraction → translation → text
/// replacement state.
/// </summary>
public class TranslationJob
{
    /// <summary>
    /// Not set by the constructor, so it stays null until assigned.
    /// </summary>
    public string JobId { get; set; }
    
    /// <summary>
    /// Client-generated job identifier
    /// </summary>
    public string ClientJobId { get; set; }
    
    /// <summary>
    /// Idempotency key for retry-safety
    /// </summary>
    public string IdempotencyKey { get; set; }
    
    /// <summary>
    /// Quote ID used for this job
    /// </summary>
    public string QuoteId { get; set; }
    
    public JobState State { get; set; }
    public string SourceLang { get; set; }
    public string TargetLang { get; set; }
    
    /// <summary>
    /// Translation engine, e.g. "deepseek"
    /// </summary>
    public string Engine { get; set; }
    
    /// <summary>
    /// Quoted points
    /// </summary>
    public int QuotedPoints { get; set; }
    
    /// <summary>
    /// Total number of text items extracted
    /// </summary>
    public int ItemCount { get; set; }
    
    /// <summary>
    /// Total billable character count
    /// </summary>
    public int BillableChars { get; set; }

    /// <summary>
    /// Text items extracted from the drawing.
    /// </summary>
    public List<TextItem> Items { get; set; }
    
    public DateTime CreatedAt { get; set; }
    
    public TranslationJob()
    {
        // Both ids use the hyphenated Guid format, unlike TextItem's 32-digit ids. Every new
        // instance gets a fresh idempotency key, so a new instance built for the same work carries
        // a different key.
        ClientJobId = Guid.NewGuid().ToString();
        IdempotencyKey = Guid.NewGuid().ToString();
        State = JobState.Created;
        Items = new List<TextItem>();
        // Stored in UTC.
        CreatedAt = DateTime.UtcNow;
        SourceLang = "auto";
        TargetLang = "zh-CN";
        Engine = "deepseek";
    }
}
