using System;
using System.Collections.Generic;

namespace ForgeUI;

// The destination prompt's backlog. Questions wait in order and are presented one at a time; each answer
// goes back through the callback with the question it belongs to. Pure, for every result to be testable
// without a running game.
public sealed class ConfirmQueue<T>
{
    /// <summary>
    /// Four may wait behind the one on show, so at most five are held.
    /// </summary>
    public const int Pending = 4;

    readonly Action<T, ConfirmAnswer> _answered;
    readonly List<Entry> _entries = new List<Entry>(Pending + 1);
    int _version;
    int _nextTicket;

    public ConfirmQueue(Action<T, ConfirmAnswer> answered)
    {
        // The callback becomes the tool's reply, so a null one would sever every manager that waits for it.
        _answered = answered ?? throw new ArgumentNullException(nameof(answered));
    }

    // Rises each time the question on show changes, so the overlay learns it has a new box to draw without
    // comparing questions.
    public int Version => _version;
    public bool Showing => _entries.Count > 0;

    public T Current
    {
        get
        {
            if (_entries.Count == 0) throw new InvalidOperationException("no question is showing");
            return _entries[0].Question;
        }
    }

    public int Count => _entries.Count;

    // Queues a question, returning a ticket with which to take it back. Past the four that may wait behind
    // the one on show it answers at once rather than queueing, and returns no ticket.
    public int Ask(string owner, T question)
    {
        // Five already held, so this one is answered at once.
        if (_entries.Count > Pending)
        {
            _answered(question, ConfirmAnswer.Dismissed);
            return 0;
        }

        // Tickets wrap back to 1 after int.MaxValue, so 0 is never handed out.
        _nextTicket = _nextTicket == int.MaxValue ? 1 : _nextTicket + 1;
        _entries.Add(new Entry(_nextTicket, owner, question));
        // Only a question arriving in an empty queue changes what is shown.
        if (_entries.Count == 1) _version++;

        return _nextTicket;
    }

    // Settles the question on show with the click that was asked of the player.
    public bool Answer(ConfirmAnswer answer)
    {
        if (_entries.Count == 0) return false;

        End(0, answer);
        return true;
    }

    // Takes one question back out of the backlog, whether pending or on show, answering it Dismissed.
    public bool Withdraw(int ticket)
    {
        for (var i = 0; i < _entries.Count; i++)
            if (_entries[i].Ticket == ticket)
            {
                End(i, ConfirmAnswer.Dismissed);
                return true;
            }

        return false;
    }

    // Answers anything this owner has queued with Dismissed, their kind having been switched off under it.
    public void WithdrawOwner(string owner)
    {
        // Walking backwards keeps removals from skipping the entry that slides into a freed index.
        for (var i = _entries.Count - 1; i >= 0; i--)
            if (string.Equals(_entries[i].Owner, owner, StringComparison.Ordinal))
                End(i, ConfirmAnswer.Dismissed);
    }

    void End(int index, ConfirmAnswer answer)
    {
        var entry = _entries[index];
        _entries.RemoveAt(index);
        // Removing the head puts a different question on show.
        if (index == 0) _version++;
        // The callback runs after removal, so a callback that asks again or reads Current sees the
        // queue without this entry.
        _answered(entry.Question, answer);
    }

    readonly struct Entry
    {
        internal readonly int Ticket;
        internal readonly string Owner;
        internal readonly T Question;

        internal Entry(int ticket, string owner, T question)
        {
            Ticket = ticket;
            Owner = owner;
            Question = question;
        }
    }
}
