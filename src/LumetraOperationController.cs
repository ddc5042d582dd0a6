/*
 * Allows only one long-running operation at a time and records its kind, target document and
 * version. Begin creates the CancellationTokenSource that represents the operation. IsCurrent
 * tells a finishing task whether its source is still the active one. End clears the record, works
 * out the final status and disposes the source, so every Begin must be paired with exactly one End
 * using the same source.
 */
using System;
using System.Threading;

namespace Lumetra_workspace
{
    internal sealed class LumetraOperationController : IDisposable
    {
        internal CancellationTokenSource Active { get; private set; }
        internal Guid Id { get; private set; }
        internal LumetraOperationKind Kind { get; private set; }
        internal DocumentKind? Document { get; private set; }
        internal long? Version { get; private set; }

        /// <summary>
        /// Throws instead of queueing when an operation is already active. The caller must end or
        /// cancel the current one first.
        /// </summary>
        internal CancellationTokenSource Begin(LumetraOperationKind kind, DocumentKind? document, long? version)
        {
            if (Active != null) throw new InvalidOperationException("다른 작업이 이미 진행 중입니다. 완료하거나 취소한 뒤 다시 시도하세요.");
            Active = new CancellationTokenSource();
            Id = Guid.NewGuid(); Kind = kind; Document = document; Version = version;
            return Active;
        }

        internal bool IsCurrent(CancellationTokenSource operation)
        {
            return operation != null && ReferenceEquals(Active, operation);
        }

        /// <summary>
        /// A failure takes priority over cancellation. After this call the source is disposed and
        /// may not be used again. Passing a source that is not current throws, so a stale task
        /// cannot end a newer operation.
        /// </summary>
        internal LumetraOperationStatus End(CancellationTokenSource operation, bool failed)
        {
            if (!IsCurrent(operation)) throw new InvalidOperationException("현재 작업과 일치하지 않습니다.");
            LumetraOperationStatus status = failed ? LumetraOperationStatus.Failed :
                (operation.IsCancellationRequested ? LumetraOperationStatus.Cancelled : LumetraOperationStatus.Completed);
            Active = null; Id = Guid.Empty; Kind = LumetraOperationKind.None;
            Document = null; Version = null; operation.Dispose();
            return status;
        }

        /// <summary>
        /// Returns false when nothing is running or cancellation was already requested. The
        /// operation stays active until End is called.
        /// </summary>
        internal bool Cancel()
        {
            if (Active == null || Active.IsCancellationRequested) return false;
            Active.Cancel(); return true;
        }

        public void Dispose()
        {
            if (Active != null) Active.Cancel();
            if (Active != null) Active.Dispose();
            Active = null;
        }
    }
}
