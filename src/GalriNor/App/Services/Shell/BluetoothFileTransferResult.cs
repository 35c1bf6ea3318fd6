/*
 * An immutable outcome of a Bluetooth file transfer: a success flag, a message, an optional file
 * path, and whether the message should reach the user. It has record-style value semantics:
 * equality over all four fields plus the type, a matching hash, Clone, Deconstruct, and a ToString
 * made of a type label, the members and a closing brace.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Localization;

namespace GalriNor.App.Services.Shell;

public sealed class BluetoothFileTransferResult : IEquatable<BluetoothFileTransferResult>
{
    private readonly bool _succeeded;

    private readonly string _message;

    private readonly string? _filePath;

    private readonly bool _requiresUserMessage;

    private Type EqualityContract => typeof(BluetoothFileTransferResult);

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

    public bool RequiresUserMessage
    {
        get
        {
            return _requiresUserMessage;
        }
        init
        {
            _requiresUserMessage = value;
        }
    }

    /// <summary>
    /// RequiresUserMessage defaults to true, so a result is silent only when a caller passes false
    /// or sets it through init.
    /// </summary>
    public BluetoothFileTransferResult(bool Succeeded, string Message, string? FilePath = null, bool RequiresUserMessage = true)
    {
        _succeeded = Succeeded;
        _message = Message;
        _filePath = FilePath;
        _requiresUserMessage = RequiresUserMessage;
    }

    /// <summary>
    /// Uses the StringTable.CachedText12391 text as the message. Failure leaves FilePath null.
    /// </summary>
    public static BluetoothFileTransferResult Success(string filePath)
    {
        return new BluetoothFileTransferResult(true, StringTable.CachedText12391(), filePath);
    }

    public static BluetoothFileTransferResult Success(string filePath, string message)
    {
        return new BluetoothFileTransferResult(true, message, filePath);
    }

    public static BluetoothFileTransferResult Failure(string message)
    {
        return new BluetoothFileTransferResult(false, message);
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(StringTable.cFr());
        stringBuilder.Append(StringTable.BYi());
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Always returns true, so ToString always adds a space before the closing brace.
    /// EnsureSufficientExecutionStack throws instead of letting the stack overflow.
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
        builder.Append(StringTable.CachedText12393());
        builder.Append(RequiresUserMessage.ToString());
        return true;
    }

    public static bool operator !=(BluetoothFileTransferResult? left, BluetoothFileTransferResult? right)
    {
        return !(left == right);
    }

    public static bool operator ==(BluetoothFileTransferResult? left, BluetoothFileTransferResult? right)
    {
        // The reference check makes null == null true. Otherwise a null left side is unequal, and
        // a non-null one defers to Equals.
        return (object)left == right || ((object)left != null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // Folds each field's hash in with the multiplier -1521134295; the arithmetic is unchecked,
        // so overflow wraps. It covers exactly the fields Equals compares.
        return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Succeeded)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Message)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FilePath)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(RequiresUserMessage);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BluetoothFileTransferResult);
    }

    public bool Equals(BluetoothFileTransferResult? other)
    {
        // Strings compare ordinally and case-sensitively, so messages that differ only in case are
        // unequal.
        return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<bool>.Default.Equals(Succeeded, other.Succeeded) && EqualityComparer<string>.Default.Equals(Message, other.Message) && EqualityComparer<string>.Default.Equals(FilePath, other.FilePath) && EqualityComparer<bool>.Default.Equals(RequiresUserMessage, other.RequiresUserMessage));
    }

    public BluetoothFileTransferResult Clone()
    {
        return new BluetoothFileTransferResult(this);
    }

    private BluetoothFileTransferResult(BluetoothFileTransferResult original)
    {
        _succeeded = original._succeeded;
        _message = original._message;
        _filePath = original._filePath;
        _requiresUserMessage = original._requiresUserMessage;
    }

    public void Deconstruct(out bool Succeeded, out string Message, out string? FilePath, out bool RequiresUserMessage)
    {
        Succeeded = this.Succeeded;
        Message = this.Message;
        FilePath = this.FilePath;
        RequiresUserMessage = this.RequiresUserMessage;
    }
}
