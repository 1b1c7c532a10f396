/* Stand-in for the smart-card hosts that are not on this machine (the Windows PC/SC service
   WinScard.dll, Kernel32.dll and the Cyvira reader's CyviraRdrControl.dll): the declarations that
   its parts share. All parts build into one library, so every name it is loaded under shares one
   state. Readers and cards come from the settings folder named by SCARD_STUB_DIR. */
#ifndef STUB_H
#define STUB_H

#include <pthread.h>
#include <stdio.h>

/* The antenna of the Cyvira reader a card lies on; the values are the switch command's byte. */
#define ANTENNA_ANY   -1
#define ANTENNA_FRONT 0
#define ANTENNA_BACK  1

/* Held by every PC/SC call while it reads or changes the stand-in's state. */
extern pthread_mutex_t stub_lock;

/* Opens the regular file NAME of the settings folder for reading; NULL when it is not there. */
FILE *stub_open(const char *name);

/* Whether the Cyvira reader lets PC/SC reach a card lying on ANTENNA. */
int cyvira_reaches(int antenna);

#endif
