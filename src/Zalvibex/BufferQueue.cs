using System;
using System.Threading;

namespace Zalvibex
{
    /// <summary>
    /// A slot index that runs round a ring of Size slots.
    /// </summary>
    class CircleCounter
    {
        private int Size;
        public int Index;

        public CircleCounter(int Size)
        {
            this.Size = Size;
        }

        public void Increment()
        {
            Index = (Index + 1) % Size;
        }
    }

    /// <summary>
    /// The handles opened for one source file (one per target, the image file last) and the
    /// queue that carries that file's data to them.
    /// </summary>
    class HandleBuffer
    {
        public IntPtr[] FileHandles;
        public BufferQueue<StorageBuffer> Queue;
    }

    /// <summary>
    /// One block of data: unmanaged memory, the bytes it holds and, in a smart copy, its offset on
    /// the disk.
    /// </summary>
    class StorageBuffer
    {
        public IntPtr Data;
        public int BytesRead;
        public long Position;
    }

    /// <summary>
    /// A ring of slots filled by one producer and read by every consumer. A slot is written again
    /// only once each consumer still running has closed it. The slot objects are made once and
    /// reused.
    /// </summary>
    class BufferQueue<T> where T : class, new()
    {
        private T[] Slots;
        private bool[] Published;
        private bool[] Ended;
        private bool[,] Released;
        private int Consumers;
        private bool Cleaned;
        private object Sync = new object();

        public BufferQueue(int size, int consumers)
        {
            Slots = new T[size];
            for (int i = 0; i < size; i++)
            {
                Slots[i] = new T();
            }
            Consumers = consumers;
            Published = new bool[size];
            Ended = new bool[size];
            Released = new bool[size, consumers];
        }

        public CircleCounter CreateCounter()
        {
            return new CircleCounter(Slots.Length);
        }

        public T OpenWriteBuffer(int i, ref int running)
        {
            lock (Sync)
            {
                WaitForFree(i, ref running);
                Published[i] = false;
                return Slots[i];
            }
        }

        public void CloseWriteBuffer(int i)
        {
            lock (Sync)
            {
                for (int c = 0; c < Consumers; c++)
                {
                    Released[i, c] = false;
                }
                Published[i] = true;
                Monitor.PulseAll(Sync);
            }
        }

        /// <summary>
        /// Returns slot i once it is published and not yet closed by this consumer, or null where
        /// the queue ends (or has been cleaned up).
        /// </summary>
        public T OpenBuffer(int i, int consumer)
        {
            lock (Sync)
            {
                while (!Ended[i] && !(Published[i] && !Released[i, consumer]))
                {
                    if (Cleaned)
                    {
                        return null;
                    }
                    Monitor.Wait(Sync);
                }
                return Ended[i] ? null : Slots[i];
            }
        }

        public void CloseBuffer(int i, int consumer)
        {
            lock (Sync)
            {
                Released[i, consumer] = true;
                Monitor.PulseAll(Sync);
            }
        }

        public void EndQueue(int i, ref int running)
        {
            lock (Sync)
            {
                WaitForFree(i, ref running);
                Published[i] = false;
                Ended[i] = true;
                Monitor.PulseAll(Sync);
            }
        }

        public void Reset()
        {
            lock (Sync)
            {
                Array.Clear(Published, 0, Published.Length);
                Array.Clear(Ended, 0, Ended.Length);
                Array.Clear(Released, 0, Released.Length);
            }
        }

        /// <summary>
        /// Wakes every thread still waiting, so none stays blocked, and hands back all slot objects
        /// so the caller can free what they hold.
        /// </summary>
        public T[] CleanUp()
        {
            lock (Sync)
            {
                Cleaned = true;
                Monitor.PulseAll(Sync);
                return Slots;
            }
        }

        /// <summary>
        /// A published slot is free once as many consumers have closed it as are still running;
        /// the running count is read afresh every 10 ms, since stopped consumers never close it.
        /// </summary>
        private void WaitForFree(int i, ref int running)
        {
            while (!Cleaned && Volatile.Read(ref running) > 0 && Published[i])
            {
                int closed = 0;
                for (int c = 0; c < Consumers; c++)
                {
                    if (Released[i, c])
                    {
                        closed++;
                    }
                }
                if (closed >= Volatile.Read(ref running))
                {
                    break;
                }
                Monitor.Wait(Sync, 10);
            }
        }
    }
}
