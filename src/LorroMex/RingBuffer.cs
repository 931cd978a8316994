/*
 * A fixed-size circular buffer where Add writes at _head, Remove reads from _tail and advances it,
 * and Peek reads from _tail without moving it. Count tracks how many items lie between the two
 * indices, and both indices wrap back to 0 at Capacity. When an add would exceed Capacity, the
 * OverflowBehavior chosen at construction decides whether to truncate the input, drop the oldest
 * items or throw.
 */
using System;

namespace LorroMex
{
   public class RingBuffer<T>
   {
      #region Private Members
      private readonly OverflowBehavior _overflowBehavior;
      private readonly T[] _buffer;
      /// <summary>
      /// Index where the next added item is written.
      /// </summary>
      private int _head;
      /// <summary>
      /// Index of the oldest stored item, where Peek and Remove start reading.
      /// </summary>
      private int _tail;
      #endregion // Private Members

      #region Public Constructors
      /// <summary>Create a new instance, default overflow behavior is to throw</summary>
      public RingBuffer(int capacity, OverflowBehavior overflowBehavior = OverflowBehavior.Throw)
      {
         _overflowBehavior = overflowBehavior;
         Capacity = capacity;

         _buffer = new T[capacity];
      }
      #endregion // Public Constructors

      #region Public Properties
      public int Capacity { get; }
      public int Count { get; private set; }
      #endregion // Public Properties

      #region Public Methods
      /// <summary>Adds the provided data to the "tail" of the internal buffer</summary>
      public int Add(T[] data)
      {
         var start = 0;
         var count = data.Length;

         if (count + Count > Capacity)
         {
            switch (_overflowBehavior)
            {
               case OverflowBehavior.Discard:
                  // E.g. Capacity 4 holding 3, adding 3: only the first item is written and Add
                  // returns 1.
                  count = Capacity - Count;// restrict the data to just the free space
                  break;

               case OverflowBehavior.Overwrite:
                  if (count > Capacity)
                  {
                     // Only the newest Capacity items can be kept.
                     var kept = new T[Capacity];
                     // Keeps the last Capacity items, so adding 6 into Capacity 4 copies
                     // data[2..5].
                     Array.Copy(data, count - Capacity, kept, 0, Capacity);
                     data = kept;
                     count = Capacity;
                  }

                  // E.g. Capacity 4 holding 3, adding 3: overflow is 2, so the two oldest items
                  // are dropped by moving _tail past them.
                  var overflow = count + Count - Capacity; // cannot be negative, if we're here
                  if (overflow > Count)
                     overflow = Count;

                  _tail = _tail + overflow;
                  Count -= overflow;

                  if (_tail > Capacity)
                     _tail %= Capacity;
                  break;

               case OverflowBehavior.Throw:
                  throw new InvalidOperationException("Cannot add data to ring buffer. Added data would exceed buffer capacity.");

               default:
                  throw new ArgumentOutOfRangeException();
            }
         }
         // Copies in chunks so that a write crossing the end of the array wraps around to index 0.
         while (count > 0)
         {
            var copySize = Capacity - _head;

            if (copySize > count) copySize = count;
            Array.Copy(data, start, _buffer, _head, copySize);

            start += copySize;
            count -= copySize;

            _head += copySize;
            if (_head >= Capacity) _head %= Capacity;
         }

         // start now equals the number of items written, which is also the return value.
         Count += start;
         return start;
      }

      /// <summary>Clear the ring buffer</summary>
      public void Clear()
      {
         // Only resets the indices; old items stay in the array until they are overwritten.
         _head = 0;
         _tail = 0;
         Count = 0;
      }

      public T[] Peek(int count)
      {
         // A count of zero returns an empty array.
         if (count > Count) throw new ArgumentException("Count must be less than or equal to the number of items in the ring buffer.");

         // Works on a local copy of _tail so that peeking leaves the buffer unchanged.
         var tail = _tail;
         var data = new T[count];
         var i = 0;

         while (count > 0)
         {
            var copySize = Capacity - tail;

            if (copySize > count) copySize = count;
            Array.Copy(_buffer, tail, data, i, copySize);

            i += copySize;
            tail += copySize;
            count -= copySize;

            if (tail >= Capacity) tail %= Capacity;
         }
         return data;
      }

      /// <summary>Removes the given number of items from the buffer, and moves the Tail forward.
      /// Throws if more items are requested than the buffer holds.</summary>
      /// <param name="count">The number of items to remove.</param>
      public T[] Remove(int count)
      {
         if (count > Count) throw new ArgumentException("Count must be less than or equal to the number of items in the ring buffer.");

         var data = new T[count];
         var i = 0;

         while (count > 0)
         {
            var copySize = Capacity - _tail;

            if (copySize > count) copySize = count;
            Array.Copy(_buffer, _tail, data, i, copySize);

            i += copySize;
            _tail += copySize;
            count -= copySize;

            if (_tail >= Capacity) _tail %= Capacity;
         }

         // i equals the requested count here, since the loop runs until count reaches zero.
         Count -= i;
         return data;
      }
      #endregion // Public Methods

      #region Public Enums
      public enum OverflowBehavior
      {
         Discard,
         Overwrite,
         Throw
      }
      #endregion Public Enums
   }
}
