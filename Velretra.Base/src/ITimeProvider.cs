/*
 * Supplies the current time through an interface so callers can fix it.
 */
using System;

namespace Velretra.Base
{
    /// <summary>
    /// システムのDateTime.Nowと、このテストプロジェクトでそれを固定するためのインターフェイスです。
    /// </summary>
    public interface ITimeProvider
    {
        DateTime Now();
    }
}
