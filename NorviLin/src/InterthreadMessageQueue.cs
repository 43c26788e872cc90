/*
 * Passes items between threads in FIFO order under one lock, and GetItem waits up to maxWait
 * milliseconds for PostItem's signal.
 */
using System.Threading;
using System.Collections.Generic;

namespace NorviLin
{
  public class InterthreadMessageQueue<T>
    {
    public void PostItem(T item)
      {
      lock (_queue)
        {
        _queue.Enqueue(item);
        // Readers wait only while the queue is empty, so pulsing on the first item is enough.
        if (_queue.Count == 1)
          Monitor.Pulse(_queue);
        }
      }

    public T GetItem(int maxWait)
      {
      lock (_queue)
        {
        if (_queue.Count == 0)
          {
          // Zero polls without blocking, and default(T) means nothing was available.
          if (maxWait == 0)
            return default(T);
          Monitor.Wait(_queue, maxWait);
          // Recheck here, since Wait also returns on timeout.
          if (_queue.Count == 0)
            return default(T);
          }
        return _queue.Dequeue();
        }
      }

    public int Count
      {
      get {
        lock (_queue)
          {
          return _queue.Count;
          }
        }
      }

    public void Clear()
      {
      lock (_queue)
        {
        _queue.Clear();
        }
      }

    Queue<T> _queue = new Queue<T>();
    }
  }
