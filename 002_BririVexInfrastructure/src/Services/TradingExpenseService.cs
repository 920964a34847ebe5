using System.Security.Cryptography;
using BririVex.Domain.Accounting;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;
