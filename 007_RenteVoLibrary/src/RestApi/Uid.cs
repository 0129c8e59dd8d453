/*
 * Wrapper that carries a single GUID identifier.
 */
using System;

namespace RenteVo.Library.RestApi
{
    public class Uid
    {
        public Guid Id { get; set; }
    }
}
