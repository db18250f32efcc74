using Microsoft.Data.SqlClient;
using Dapper;
using SirketAnaliz.Core.Ortak;

namespace SirketAnaliz.Adapters.Baglanti;
