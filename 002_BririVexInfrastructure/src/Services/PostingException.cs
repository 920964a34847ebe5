/*
 * Declares a sealed exception type that carries only a caller-supplied message, with no inner
 * exception.
 */
using System;
using BririVex.Domain.Catalog;
using BririVex.Domain.Sales;

namespace BririVex.Infrastructure.Services;

public sealed class PostingException : Exception
{
    public PostingException(string message) : base(message) { }
}
