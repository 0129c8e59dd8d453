/*
 * Builds 64-bit checksums that change when lighting styles, wiring styles, levels or the
 * properties and parameters of an entity change. Every mixer adds a term to the running checksum.
 * As a result, the result of one Mix call with a zero seed is a contribution that can be added
 * onto any other checksum, and the order in which items are mixed does not change the sum. The
 * lenient Mix*Container methods skip unreadable entries and never throw. The Try* chain stops at
 * the first failure and returns false instead.
 */
using System;
using Renga;

namespace RenteVo.Generator.Infrastructure;

/// <summary>
/// Deterministic checksum mixing for EngineeringSetupCatalogService caching.
/// </summary>
internal static class EngineeringSetupCatalogFingerprint
{
    private const long LightingIdSalt = 1;
    private const int LightingNameShift = 32;
    private const long WiringIdSalt = 397L;
    private const int WiringNameShift = 17;
    private const long LevelIdSalt = 131L;
    private const int LevelNameShift = 9;
    private const long LevelElevationSalt = unchecked((long)0x9E3779B97F4A7C15);
    private const long PropertyLaneSalt = -4417276706812531889L;

    /// <summary>
    /// The id is added unscaled and the name hash is shifted by 32 bits. For example, an id of 5
    /// and a name whose hash is -1 add 5 + 0xFFFFFFFF00000000.
    /// </summary>
    public static long MixLightingStyle(long checksum, int id, string name)
    {
        checksum += id;
        return MixName(checksum, name, LightingNameShift);
    }

    public static long MixWiringStyle(long checksum, int id, string name)
    {
        // The id is scaled by 397 and the name hash is shifted 17 bits. This keeps a wiring style
        // from producing the same terms as a lighting style with the same id and name.
        checksum += id * WiringIdSalt;
        return MixName(checksum, name, WiringNameShift);
    }

    public static long MixLevel(long checksum, int id, string name, double elevation)
    {
        // Level ids are scaled by 131 and names shifted by 9 bits, separate from the two style
        // kinds.
        checksum += id * LevelIdSalt;
        checksum = MixName(checksum, name, LevelNameShift);
        // The raw IEEE bits of the elevation are used, so 0.0 contributes nothing while -0.0 (sign
        // bit set) contributes a nonzero term. An elevation of 1.0 gives bits 0x3FF0000000000000
        // before scaling.
        long elevBits = BitConverter.DoubleToInt64Bits(elevation);
        return checksum + (elevBits * LevelElevationSalt);
    }

    /// <summary>Mixes GUID lanes + value hash without reading Renga values.</summary>
    public static long MixProperty(long checksum, Guid propertyId, string? value)
    {
        // The 16 GUID bytes are split into two 8-byte lanes, bytes 0–7 and 8–15. Each lane is
        // scaled by its own odd constant, so different property ids give different terms.
        byte[] gb = propertyId.ToByteArray();
        long lo = BitConverter.ToInt64(gb, 0);
        long hi = BitConverter.ToInt64(gb, 8);
        checksum += lo * PropertyLaneSalt;
        checksum += hi * 2870177450012600261L;
        // A null value and an empty string both hash to the FNV offset basis, so they contribute
        // the same term.
        checksum += DeterministicStringHash(value) * -8796714831421723037L;
        return checksum;
    }

    /// <summary>Mixes all properties on an IPropertyContainer.</summary>
    public static long MixEntityProperties(long checksum, IEntity? entity)
    {
        if (entity is null)
        {
            return checksum;
        }

        IPropertyContainer? pc = null;
        try
        {
            // The direct cast is tried first, and the named-interface lookup is used only when the
            // entity does not implement the container itself. If the lookup throws, the checksum
            // is returned unchanged.
            pc = (entity as IPropertyContainer) ?? entity.GetInterfaceByName("IPropertyContainer") as IPropertyContainer;
        }
        catch
        {
            return checksum;
        }

        return MixPropertyContainer(checksum, pc);
    }

    public static long MixPropertyContainer(long checksum, IPropertyContainer? container)
    {
        if (container is null)
        {
            return checksum;
        }

        try
        {
            // A missing id collection, or any failure outside the per-id blocks, leaves whatever
            // has been mixed so far.
            IGuidCollection? ids = container.GetIds();
            if (ids is null)
            {
                return checksum;
            }

            for (int i = 0; i < ids.Count; i++)
            {
                Guid id;
                try
                {
                    // An id that cannot be read is skipped entirely and adds no term.
                    id = ids.Get(i);
                }
                catch
                {
                    continue;
                }

                string? value = null;
                try
                {
                    IProperty? prop = null;
                    try
                    {
                        // The lookup by string id is tried only when the lookup by GUID throws. If
                        // Get returns null, no retry happens, and the id is mixed with a null
                        // value.
                        prop = container.Get(id);
                    }
                    catch
                    {
                        try
                        {
                            prop = container.GetS(id.ToString());
                        }
                        catch
                        {
                            // ignored
                        }
                    }

                    if (prop is not null)
                    {
                        bool hasValue = true;
                        try
                        {
                            // If HasValue throws, the property is treated as having a value, and
                            // reading it is still attempted.
                            hasValue = prop.HasValue();
                        }
                        catch
                        {
                            hasValue = true;
                        }

                        if (hasValue)
                        {
                            value = RengaPropertyHelper.TryReadPropertyAsString(prop);
                        }
                    }
                }
                catch
                {
                    // ignored
                }

                // The id is mixed even when reading the value failed. An unreadable property
                // therefore counts the same as an empty one, and changing the value of a property
                // that exists only shows up through its value term.
                checksum = MixProperty(checksum, id, value);
            }
        }
        catch
        {
            // ignored
        }

        return checksum;
    }

    /// <summary>Mixes all parameters on an IParameterContainer.</summary>
    public static long MixEntityParameters(long checksum, IEntity? entity)
    {
        if (entity is null)
        {
            return checksum;
        }

        IParameterContainer? pc = null;
        try
        {
            pc = (entity as IParameterContainer) ?? entity.GetInterfaceByName("IParameterContainer") as IParameterContainer;
        }
        catch
        {
            return checksum;
        }

        return MixParameterContainer(checksum, pc);
    }

    public static long MixParameterContainer(long checksum, IParameterContainer? container)
    {
        if (container is null)
        {
            return checksum;
        }

        try
        {
            // This mirrors MixPropertyContainer, but without a HasValue check: each parameter's
            // value is always read through TryGetParameterAsString.
            IGuidCollection? ids = container.GetIds();
            if (ids is null)
            {
                return checksum;
            }

            for (int i = 0; i < ids.Count; i++)
            {
                Guid id;
                try
                {
                    id = ids.Get(i);
                }
                catch
                {
                    continue;
                }

                string? value = null;
                try
                {
                    IParameter? param = null;
                    try
                    {
                        param = container.Get(id);
                    }
                    catch
                    {
                        try
                        {
                            param = container.GetS(id.ToString());
                        }
                        catch
                        {
                            // ignored
                        }
                    }

                    if (param is not null)
                    {
                        value = RengaPropertyHelper.TryGetParameterAsString(param);
                    }
                }
                catch
                {
                    // ignored
                }

                // Parameter terms use the same GUID-lane mixing as properties. A parameter and a
                // property with the same id and value add identical terms.
                checksum = MixProperty(checksum, id, value);
            }
        }
        catch
        {
            // ignored
        }

        return checksum;
    }

    public static long MixStyleContent(long checksum, IEntity entity)
    {
        // Properties are mixed first and then parameters. Both steps are additive and never throw,
        // so a failure in either one only drops terms.
        checksum = MixEntityProperties(checksum, entity);
        return MixEntityParameters(checksum, entity);
    }

    /// <summary>
    /// This is the strict counterpart of MixStyleContent. It returns false at the first container,
    /// id, lookup or read that throws, and also when a listed id resolves to no property or
    /// parameter. When false is returned, result holds only what was mixed before the failure.
    /// </summary>
    public static bool TryMixStyleContent(long checksum, IEntity entity, out long result)
    {
        result = checksum;
        if (entity is null)
        {
            return false;
        }

        // An entity that exposes no property container still succeeds here. The out container is
        // null, and TryMixPropertyContainer treats null as nothing to mix.
        if (!TryGetPropertyContainer(entity, out IPropertyContainer? propertyContainer) ||
            !TryMixPropertyContainer(result, propertyContainer, out result))
        {
            return false;
        }

        if (!TryGetParameterContainer(entity, out IParameterContainer? parameterContainer) ||
            !TryMixParameterContainer(result, parameterContainer, out result))
        {
            return false;
        }

        return true;
    }

    private static bool TryGetPropertyContainer(IEntity entity, out IPropertyContainer? container)
    {
        container = null;

        try
        {
            // Returns true whether or not a container was found. False means only that the
            // interface lookup threw.
            container = (entity as IPropertyContainer)
                ?? entity.GetInterfaceByName("IPropertyContainer") as IPropertyContainer;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryGetParameterContainer(IEntity entity, out IParameterContainer? container)
    {
        container = null;

        try
        {
            container = (entity as IParameterContainer)
                ?? entity.GetInterfaceByName("IParameterContainer") as IParameterContainer;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryMixPropertyContainer(long checksum, IPropertyContainer? container, out long result)
    {
        result = checksum;
        if (container is null)
        {
            return true;
        }

        IGuidCollection? ids = null;
        try
        {
            ids = container.GetIds();
        }
        catch
        {
            return false;
        }

        if (ids is null)
        {
            return true;
        }

        for (int i = 0; i < ids.Count; i++)
        {
            Guid id;
            try
            {
                id = ids.Get(i);
            }
            catch
            {
                return false;
            }

            IProperty? property;
            try
            {
                // Unlike the lenient version, GetS is tried only when Get returns null, not when
                // it throws. An exception ends the whole mix with false.
                property = container.Get(id) ?? container.GetS(id.ToString());
            }
            catch
            {
                return false;
            }

            // An id listed by GetIds that resolves to nothing is treated as a failure, not
            // skipped.
            if (property is null)
            {
                return false;
            }

            bool hasValue;
            try
            {
                hasValue = property.HasValue();
            }
            catch
            {
                return false;
            }

            string? value = null;
            if (hasValue)
            {
                try
                {
                    value = RengaPropertyHelper.TryReadPropertyAsString(property);
                }
                catch
                {
                    return false;
                }
            }

            result = MixProperty(result, id, value);
        }

        return true;
    }

    private static bool TryMixParameterContainer(long checksum, IParameterContainer? container, out long result)
    {
        result = checksum;
        if (container is null)
        {
            return true;
        }

        IGuidCollection? ids = null;
        try
        {
            ids = container.GetIds();
        }
        catch
        {
            return false;
        }

        if (ids is null)
        {
            return true;
        }

        for (int i = 0; i < ids.Count; i++)
        {
            Guid id;
            try
            {
                id = ids.Get(i);
            }
            catch
            {
                return false;
            }

            IParameter? parameter;
            try
            {
                // This uses the same null-coalescing fallback as the property path. Any exception
                // or unresolved id makes the method return false.
                parameter = container.Get(id) ?? container.GetS(id.ToString());
            }
            catch
            {
                return false;
            }

            if (parameter is null)
            {
                return false;
            }

            string? value;
            try
            {
                value = RengaPropertyHelper.TryGetParameterAsString(parameter);
            }
            catch
            {
                return false;
            }

            result = MixProperty(result, id, value);
        }

        return true;
    }

    /// <summary>
    /// Null or empty names add nothing, so a null name and an empty name give the same checksum.
    /// </summary>
    private static long MixName(long checksum, string? name, int shift)
    {
        if (string.IsNullOrEmpty(name))
        {
            return checksum;
        }

        // Casting through uint zero-extends the 32-bit hash before the shift. A hash of -1 becomes
        // 0x00000000FFFFFFFF rather than all ones, and with shift 32 it adds 0xFFFFFFFF00000000.
        return checksum + ((long)(uint)name.GetHashCode() << shift);
    }

    internal static long DeterministicStringHash(string? value)
    {
        // FNV-1a style 64-bit hash over the string's chars, independent of string.GetHashCode()
        unchecked
        {
            // These are the 64-bit FNV offset basis and prime. Each UTF-16 char is XORed in whole,
            // not byte by byte, and the unchecked block lets the multiply wrap.
            ulong hash = 14695981039346656037UL;
            if (value is not null)
            {
                for (int i = 0; i < value.Length; i++)
                {
                    hash ^= value[i];
                    hash *= 1099511628211UL;
                }
            }

            return (long)hash;
        }
    }

    /// <summary>Contribution of one lighting style and its properties, mixed in the given order.</summary>
    public static long ComputeLightingStyleContribution(int id, string name, params (Guid PropertyId, string? Value)[] properties)
    {
        // Starting from zero gives the delta this style adds to a checksum. For the same inputs,
        // MixLightingStyle(c, …) equals c plus this value.
        long c = MixLightingStyle(0, id, name);
        if (properties is null)
        {
            return c;
        }

        // Each property adds an independent term, so swapping two entries in the array yields the
        // same contribution.
        foreach ((Guid pid, string? val) in properties)
        {
            c = MixProperty(c, pid, val);
        }

        return c;
    }

    /// <summary>Contribution of one level.</summary>
    public static long ComputeLevelContribution(int id, string name, double elevation)
    {
        // With a zero seed, this is the amount MixLevel adds for this level, so it can be added to
        // or subtracted from a stored checksum.
        return MixLevel(0, id, name, elevation);
    }
}
