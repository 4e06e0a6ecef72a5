/* Stand-in for kernel32.dll on Linux under Mono: only SetConsoleCtrlHandler, the one function that
 * WatchFileAndBuild calls. Built into libkernel32.so and loaded with LD_PRELOAD.
 * It keeps the handler; SIGINT calls it with 0 (Ctrl+C) and SIGHUP, the terminal closing, with 2
 * (the close event), on a thread of its own, as Windows does. When the handler returns false, or
 * has not returned within 5 seconds (Windows' limit for the close event), the process ends with
 * exit code 128 + the signal. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <semaphore.h>
#include <signal.h>
#include <unistd.h>

typedef int (*ctrl_handler) (int ctrl_type);

static ctrl_handler handler;
static volatile sig_atomic_t received;
static sem_t signalled;

static void on_signal (int sig)
{
	received = sig;
	sem_post (&signalled);
}

static void *watchdog (void *sig)
{
	sleep (5);
	_exit (128 + (int) (long) sig);
}

static void *dispatch (void *unused)
{
	for (;;) {
		while (sem_wait (&signalled) != 0)
			;
		int sig = received;
		pthread_t timer;
		pthread_create (&timer, NULL, watchdog, (void *) (long) sig);
		if (!handler || !handler (sig == SIGINT ? 0 : 2))
			_exit (128 + sig);
		pthread_cancel (timer);
	}
	return NULL;
}

/* Mono's console puts a SIGINT handler of its own in place when Console.Read starts on a
 * terminal, which would end the program without the control handler: while one is set, SIGINT
 * stays here. */
int sigaction (int sig, const struct sigaction *act, struct sigaction *old)
{
	static int (*next) (int, const struct sigaction *, struct sigaction *);
	if (!next)
		next = dlsym (RTLD_NEXT, "sigaction");
	return next (sig, sig == SIGINT && handler ? NULL : act, old);
}

int SetConsoleCtrlHandler (ctrl_handler routine, int add)
{
	static pthread_t dispatcher;
	if (!dispatcher) {
		sem_init (&signalled, 0, 0);
		pthread_create (&dispatcher, NULL, dispatch, NULL);
		signal (SIGINT, on_signal);
		signal (SIGHUP, on_signal);
	}
	handler = add ? routine : NULL;
	return 1;
}
