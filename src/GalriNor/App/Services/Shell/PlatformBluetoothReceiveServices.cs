/*
 * Holds the process-wide IBluetoothReceiveService together with the request and result types it
 * exchanges. Current starts as UnsupportedBluetoothReceiveService, and assigning null restores
 * that fallback, so readers never see null. BluetoothReceiveRequest is a sealed record that writes
 * out its ToString, hash, typed Equals and copy constructor, while the compiler supplies the rest.
 * BluetoothReceiveResult is a plain class with the same value semantics written by hand.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using App.BluetoothTransfer;
using Localization;

namespace GalriNor.App.Services.Shell;

public static class PlatformBluetoothReceiveServices
{
    public static IBluetoothReceiveService Current
    {
        get
        {
            return _current;
        }
        set
        {
            // Null becomes a fresh UnsupportedBluetoothReceiveService, so clearing Current turns
            // receiving off instead of leaving a null service.
            _current = value ?? new UnsupportedBluetoothReceiveService();
        }
    }

    private static IBluetoothReceiveService _current = new UnsupportedBluetoothReceiveService();
}

/// <summary>
/// The compiler generates the ==, != and with-expression support for this record, building them on
/// the typed Equals, the hash and the copy constructor written here.
/// </summary>
public sealed record BluetoothReceiveRequest
{
    private readonly string _targetDirectory;

    private readonly IReadOnlyList<string> _supportedExtensions;

    private readonly TimeSpan _timeout;

    public string TargetDirectory
    {
        get
        {
            return _targetDirectory;
        }
        init
        {
            _targetDirectory = value;
        }
    }

    public IReadOnlyList<string> SupportedExtensions
    {
        get
        {
            return _supportedExtensions;
        }
        init
        {
            _supportedExtensions = value;
        }
    }

    public TimeSpan Timeout
    {
        get
        {
            return _timeout;
        }
        init
        {
            _timeout = value;
        }
    }

    /// <summary>
    /// Stores its arguments unchanged. Null paths or lists and any Timeout, zero included, are
    /// accepted here.
    /// </summary>
    public BluetoothReceiveRequest(string? TargetDirectory, IReadOnlyList<string>? SupportedExtensions, TimeSpan Timeout)
    {
        this.TargetDirectory = TargetDirectory;
        this.SupportedExtensions = SupportedExtensions;
        this.Timeout = Timeout;
    }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(StringTable.cFS());
        builder.Append(StringTable.BYi());
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// SupportedExtensions is appended as an object, so the output shows the list's own ToString;
    /// for a List&lt;string&gt; that is its type name, not its items.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.cFs());
        builder.Append(TargetDirectory);
        builder.Append(StringTable.cFT());
        builder.Append(SupportedExtensions);
        builder.Append(StringTable.cFt());
        builder.Append(Timeout.ToString());
        return true;
    }

    public override int GetHashCode()
    {
        // The extensions list adds its own hash, which for arrays and List<string> depends on the
        // instance rather than the contents.
        return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(TargetDirectory)) * -1521134295 + EqualityComparer<IReadOnlyList<string>>.Default.GetHashCode(SupportedExtensions)) * -1521134295 + EqualityComparer<TimeSpan>.Default.GetHashCode(Timeout);
    }

    public bool Equals(BluetoothReceiveRequest? other)
    {
        if ((object)this == other)
        {
            return true;
        }

        if (other is null)
        {
            return false;
        }

        if (EqualityContract != other.EqualityContract)
        {
            return false;
        }

        if (!EqualityComparer<string>.Default.Equals(TargetDirectory, other.TargetDirectory))
        {
            return false;
        }

        // Default equality on the list interface falls to the list's own Equals. For arrays and
        // List<string>, two requests therefore match only when they share the same list instance,
        // not when their contents are equal.
        if (!EqualityComparer<IReadOnlyList<string>>.Default.Equals(SupportedExtensions, other.SupportedExtensions))
        {
            return false;
        }

        if (!EqualityComparer<TimeSpan>.Default.Equals(Timeout, other.Timeout))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Used by with-expressions and the compiler-generated clone. It copies the list reference, so
    /// a copy shares the original's extensions list.
    /// </summary>
    private BluetoothReceiveRequest(BluetoothReceiveRequest original)
    {
        TargetDirectory = original.TargetDirectory;
        SupportedExtensions = original.SupportedExtensions;
        Timeout = original.Timeout;
    }

    public void Deconstruct(out string TargetDirectory, out IReadOnlyList<string> SupportedExtensions, out TimeSpan Timeout)
    {
        TargetDirectory = this.TargetDirectory;
        SupportedExtensions = this.SupportedExtensions;
        Timeout = this.Timeout;
    }
}

/// <summary>
/// Same shape as BluetoothFileTransferResult, but without RequiresUserMessage; results compare by
/// type and all three fields.
/// </summary>
public sealed class BluetoothReceiveResult : IEquatable<BluetoothReceiveResult>
{
    private readonly bool _succeeded;

    private readonly string _message;

    private readonly string? _filePath;

    private Type EqualityContract => typeof(BluetoothReceiveResult);

    public bool Succeeded
    {
        get
        {
            return _succeeded;
        }
        init
        {
            _succeeded = value;
        }
    }

    public string Message
    {
        get
        {
            return _message;
        }
        init
        {
            _message = value;
        }
    }

    public string? FilePath
    {
        get
        {
            return _filePath;
        }
        init
        {
            _filePath = value;
        }
    }

    public BluetoothReceiveResult(bool Succeeded, string Message, string? FilePath = null)
    {
        _succeeded = Succeeded;
        _message = Message;
        _filePath = FilePath;
    }

    /// <summary>
    /// Carries the StringTable.bzE text as the message. Failure leaves FilePath null.
    /// </summary>
    public static BluetoothReceiveResult Success(string filePath)
    {
        return new BluetoothReceiveResult(true, StringTable.bzE(), filePath);
    }

    public static BluetoothReceiveResult Failure(string message)
    {
        return new BluetoothReceiveResult(false, message);
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(StringTable.cFU());
        stringBuilder.Append(StringTable.BYi());
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Always true, so ToString always places a space before the closing brace.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.bIs());
        builder.Append(Succeeded.ToString());
        builder.Append(StringTable.bFz());
        builder.Append((object?)Message);
        builder.Append(StringTable.bjo());
        builder.Append((object?)FilePath);
        return true;
    }

    public static bool operator !=(BluetoothReceiveResult? left, BluetoothReceiveResult? right)
    {
        return !(left == right);
    }

    public static bool operator ==(BluetoothReceiveResult? left, BluetoothReceiveResult? right)
    {
        // The reference check makes null == null true; otherwise a non-null left side defers to
        // Equals.
        return (object)left == right || ((object)left != null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // Uses the same scheme as Equals: the type plus three fields, combined with -1521134295 in
        // wrapping arithmetic.
        return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Succeeded)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Message)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FilePath);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BluetoothReceiveResult);
    }

    public bool Equals(BluetoothReceiveResult? other)
    {
        return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<bool>.Default.Equals(Succeeded, other.Succeeded) && EqualityComparer<string>.Default.Equals(Message, other.Message) && EqualityComparer<string>.Default.Equals(FilePath, other.FilePath));
    }

    public BluetoothReceiveResult Clone()
    {
        return new BluetoothReceiveResult(this);
    }

    /// <summary>
    /// Copies the fields directly for Clone, bypassing the init accessors.
    /// </summary>
    private BluetoothReceiveResult(BluetoothReceiveResult original)
    {
        _succeeded = original._succeeded;
        _message = original._message;
        _filePath = original._filePath;
    }

    public void Deconstruct(out bool Succeeded, out string Message, out string? FilePath)
    {
        Succeeded = this.Succeeded;
        Message = this.Message;
        FilePath = this.FilePath;
    }
}
