using System.Security.Cryptography;
using BririVex.Domain.Accounting;
using BririVex.Domain.Accounting.Entities;
using BririVex.Domain.Shared;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;
