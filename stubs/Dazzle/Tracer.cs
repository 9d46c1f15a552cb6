// Stand-in for the Dazzle host's tracing (namespace Dazzle.DB): writes each line through System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace Dazzle.DB
{
    public enum TraceKind
    {
        Dump,
        Inaction,
        Assurance
    }

    public class Tracer
    {
        public static readonly Tracer Misc = new Tracer("Misc");
        public static readonly Tracer Install = new Tracer("Install");
        public static readonly Tracer Launch = new Tracer("Launch");
        public static readonly Tracer FMD = new Tracer("FMD");

        private readonly string channel;

        public Tracer(string channel)
        {
            this.channel = channel;
        }

        private void Write(string kind, string format, object[] args)
        {
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            System.Diagnostics.Trace.WriteLine(channel + " " + kind + ": " + message);
        }

        public void Trace(string format, params object[] args)
        {
            Write("Trace", format, args);
        }

        public void Trace(TraceKind kind, string format, params object[] args)
        {
            Write(kind.ToString(), format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write("Error", format, args);
        }

        public void Error(Exception exception, string format, params object[] args)
        {
            Write("Error", format, args);
            Write("Error", "{0}", new object[] { exception });
        }

        public IDisposable Block(string format, params object[] args)
        {
            return Block(TraceKind.Inaction, format, args);
        }

        public IDisposable Block(TraceKind kind, string format, params object[] args)
        {
            string name = args == null || args.Length == 0 ? format : string.Format(format, args);
            Trace(kind, "Begin {0}", name);
            return new BlockEnd(this, kind, name);
        }

        private sealed class BlockEnd : IDisposable
        {
            private readonly Tracer tracer;
            private readonly TraceKind kind;
            private readonly string name;

            public BlockEnd(Tracer tracer, TraceKind kind, string name)
            {
                this.tracer = tracer;
                this.kind = kind;
                this.name = name;
            }

            public void Dispose()
            {
                tracer.Trace(kind, "End {0}", name);
            }
        }
    }
}
