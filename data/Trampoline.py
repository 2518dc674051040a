# The script side of the action scheduler. Each scheduled generator or IAction runs as a thread: a
# stack whose top is advanced every frame by Trampoline.Advance (called by Python.cs).
#
# What a generator may yield:
#   a number              wait that many seconds
#   None                  wait for the next frame
#   a generator, IAction  run it to its end, then go on
#   an ActionResult       as an IAction may return it: a generator or IAction to run (beside this
#                         thread when Parallel), or CHECKPOINT, where fast-forwarding stops
from Ceville.Actions import IAction, ActionResult

CHECKPOINT = ActionResult.CHECKPOINT
INF = float('inf')
GeneratorType = type((lambda: (yield))())


class Thread(object):
    def __init__(self, action):
        self.root = action
        self.stack = [action]
        self.wait = 0.0
        self.running = False


class Scheduled(object):
    """The running threads: main's `actions`, the first argument of Advance."""

    def __init__(self):
        self.threads = []

    def Add(self, action):
        self.threads.append(Thread(action))


def Parallel(action):
    """Yielded by a generator: runs the generator or IAction beside it as a thread of its own."""
    return ActionResult(action, True)


class Trampoline(object):
    def Advance(actions, time, generator=None):
        """Advances every thread by time seconds. With a generator (and time = +inf), only the
        thread that it started is fast-forwarded, up to its next checkpoint or its end."""
        for thread in actions.threads[:]:
            if generator is None or thread.root is generator:
                _run(actions, thread, time)
        actions.threads = [t for t in actions.threads if t.stack]


def _run(actions, thread, time):
    # A thread that is already running (Advance called again from inside it) is left alone.
    if thread.running:
        return
    thread.running = True
    try:
        while thread.stack and time > 0:
            if thread.wait > 0:
                thread.wait -= time
                time = -thread.wait
                thread.wait = max(thread.wait, 0.0)
                continue
            top = thread.stack[-1]
            if isinstance(top, IAction):
                # Time left over (above 0) means the action has ended; 0 or below, it used the frame.
                result, time = top.Advance(time)
                if result is None:
                    if time > 0:
                        thread.stack.pop()
                elif _result(actions, thread, result) and time == INF:
                    break
                continue
            try:
                item = next(top)
            except StopIteration:
                thread.stack.pop()
                continue
            if item is None:
                break
            elif isinstance(item, (int, float)):
                thread.wait = float(item)
            elif isinstance(item, ActionResult):
                if _result(actions, thread, item) and time == INF:
                    break
            elif isinstance(item, (GeneratorType, IAction)):
                thread.stack.append(item)
            else:
                print("Trampoline: cannot run %r, yielded by %r" % (item, top))
    except Exception as e:
        print("Trampoline: thread %r stopped: %s" % (thread.root, e))
        thread.stack = []
    finally:
        thread.running = False


def _result(actions, thread, result):
    """Carries out an ActionResult; True for a checkpoint."""
    if result.Control == "checkpoint":
        return True
    action = result.PythonGenerator if result.PythonGenerator is not None else result.Action
    if action is None:
        print("Trampoline: cannot run result %r" % result)
    elif result.Parallel:
        actions.Add(action)
    else:
        thread.stack.append(action)
    return False
