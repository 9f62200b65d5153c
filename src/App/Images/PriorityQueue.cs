/*
 * Binary min-heap of (priority, item) pairs for the route searches; Dequeue returns the pair with
 * the lowest priority.
 */
using System.Collections.Generic;

namespace App.Images;

public sealed class PriorityQueue {
    private readonly List<(double priority, int item)> heap = [];

    public int Count() => heap.Count;

    public void Enqueue(double priority, int item) {
        heap.Add((priority, item));
        // Sifts the new pair up while its parent has a higher priority.
        for (int i = heap.Count - 1; i > 0 && heap[(i - 1) / 2].priority > heap[i].priority; i = (i - 1) / 2)
            (heap[i], heap[(i - 1) / 2]) = (heap[(i - 1) / 2], heap[i]);
    }

    public (double priority, int item) Dequeue() {
        var top = heap[0];
        heap[0] = heap[heap.Count - 1];
        heap.RemoveAt(heap.Count - 1);
        // Sifts the moved last pair down below any child with a lower priority.
        for (int i = 0; ;) {
            int least = i, left = 2 * i + 1, right = left + 1;
            if (left < heap.Count && heap[left].priority < heap[least].priority) least = left;
            if (right < heap.Count && heap[right].priority < heap[least].priority) least = right;
            if (least == i) return top;
            (heap[i], heap[least]) = (heap[least], heap[i]);
            i = least;
        }
    }
}
