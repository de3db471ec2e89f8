/*
 * Wraps one value owned elsewhere, reached through a getter and setter, so a value derived from it
 * can be written every frame without compounding. It can later be undone, and if the game writes
 * its own value in between, that value is adopted as the new original.
 */
using System;
using System.Collections.Generic;

namespace ValheimCelShading
{
    // Valor que um sistema vai aplicar temporariamente e depois restaurar.
    // Guarda o valor original e o que foi aplicado por ultimo: se o valor atual estiver diferente do
    // que o mod escreveu (o jogo mudou no meio), esse e o valor novo do jogo e vira o original.
    internal sealed class Managed<T>
    {
        private readonly Func<T> _get;
        private readonly Action<T> _set;
        private readonly EqualityComparer<T> _eq = EqualityComparer<T>.Default;
        private T _base;
        private T _applied;
        private bool _active;

        public Managed(Func<T> get, Action<T> set)
        {
            _get = get;
            _set = set;
        }

        // Aplica um valor derivado do original (sem acumular a cada quadro).
        public bool Apply(Func<T, T> target)
        {
            var current = _get();
            // For example, with the game at 100 and a target that halves it, the first call stores
            // base 100 and writes 50. The next call reads 50, keeps the base and writes nothing.
            // If the game then sets 80, 80 becomes the base and 40 is written.
            if (!_active || !_eq.Equals(current, _applied))
                _base = current;
            var value = target(_base);
            _applied = value;
            _active = true;
            if (_eq.Equals(current, value))
                return false;
            _set(value);
            return true;
        }

        // Devolve o valor original. Retorna se devolveu de fato.
        public bool Restore()
        {
            if (!_active)
                return false;
            _active = false;
            if (!_eq.Equals(_get(), _applied))
                return false; // o jogo mudou depois: nao interfere
            _set(_base);
            return true;
        }

        public T Base => _base;
    }
}
