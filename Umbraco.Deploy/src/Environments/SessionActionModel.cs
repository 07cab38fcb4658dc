/*
 * Carries a session Guid together with zero to three typed payload values, as a chain of generic
 * subclasses where each one adds a single Item property on top of its base. The static Create
 * overloads on the non-generic class infer the type arguments from their inputs, so callers get
 * the right arity without writing out the generic types.
 */
using System;

namespace Umbraco.Deploy.Environments
{
    public class SessionActionModel
    {
        public SessionActionModel(Guid sessionId)
        {
            SessionId = sessionId;
        }

        public Guid SessionId { get; }

        public static SessionActionModel Create(Guid sessionId)
        {
            return new SessionActionModel(sessionId);
        }

        public static SessionActionModel<T> Create<T>(Guid sessionId, T item1)
        {
            return new SessionActionModel<T>(sessionId, item1);
        }

        public static SessionActionModel<T1, T2> Create<T1, T2>(Guid sessionId, T1 item1, T2 item2)
        {
            return new SessionActionModel<T1, T2>(sessionId, item1, item2);
        }

        public static SessionActionModel<T1, T2, T3> Create<T1,T2,T3>(Guid sessionId, T1 item1, T2 item2, T3 item3)
        {
            return new SessionActionModel<T1, T2, T3>(sessionId, item1, item2, item3);
        }
    }

    public class SessionActionModel<T> : SessionActionModel
    {
        public SessionActionModel(Guid sessionId, T item1) : base(sessionId)
        {
            Item1 = item1;
        }

        public T Item1 { get; }
    }

    /// <summary>
    /// Derives from the one-item model, so a two-item instance can be passed wherever
    /// SessionActionModel&lt;T1&gt; or the plain session model is expected.
    /// </summary>
    public class SessionActionModel<T1, T2> : SessionActionModel<T1>
    {
        public SessionActionModel(Guid sessionId, T1 item1, T2 item2) : base(sessionId, item1)
        {
            Item2 = item2;
        }

        public T2 Item2 { get; }
    }

    public class SessionActionModel<T1, T2, T3> : SessionActionModel<T1, T2>
    {
        public SessionActionModel(Guid sessionId, T1 item1, T2 item2, T3 item3) : base(sessionId, item1, item2)
        {
            Item3 = item3;
        }

        public T3 Item3 { get; }
    }
}
