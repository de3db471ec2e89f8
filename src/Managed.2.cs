/*
 * Wraps a getter/setter pair so every adjustment is computed from the value read before the first
 * one, until Restore writes that value back.
 */
using System;

namespace ValheimCelShading;

/// Remembers the original value when the first modification is applied and keeps it
/// while in effect, so that everything can be restored as it was.
internal sealed class Managed<T>
{
    private readonly Func<T> _get;
    private readonly Action<T> _set;
    private bool _has;

    public T Base { get; private set; }

    public Managed(Func<T> get, Action<T> set)
    {
        _get = get;
        _set = set;
    }

    public bool Apply(Func<T, T> compute)
    {
        // Reading only once keeps adjustments from compounding: applying b * 0.5 twice still gives
        // half.
        if (!_has)
        {
            Base = _get();
            _has = true;
        }
        _set(compute(Base));
        return true;
    }

    public bool Restore()
    {
        if (!_has) return false;
        _set(Base);
        _has = false;
        return true;
    }
}
