/*
 * Immutable records carry user and screen-rights input, and an exception carries a flag separating
 * validation failures from other admin rule breaks.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// Password and Pin default to null, so callers may omit them.
/// </summary>
public sealed record UserInput(string UserName, string FullName, string Mobile, Guid RoleId,
    List<Guid> BranchIds, HomePage HomePage, bool IsActive, bool MustChangePassword,
    string? Password = null, string? Pin = null);

public sealed record RightRow(string Screen, bool View, bool Create, bool Edit, bool Delete,
    bool Print, bool Export, bool Approve);

public sealed class AdminRuleException : Exception
{
    /// <summary>
    /// Without the flag, IsValidation stays false.
    /// </summary>
    public AdminRuleException(string message, bool validation = false) : base(message)
    {
        IsValidation = validation;
    }

    public bool IsValidation { get; }
}
