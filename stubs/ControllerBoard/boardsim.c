/*
 * Stand-in for the imaging system's controller board (a device): it serves the board's serial protocol on a
 * pseudo-terminal, reachable through the link named by the first argument. Commands are six characters and '#':
 * a device letter (a filter wheel, b focus motor, c aperture motor, d lights/fan/door, g LED luminance), four hex
 * digits and an action letter. Each reply is six characters and '#', followed by a newline (Mono's ReadExisting
 * needs a byte pending). Replies follow from the commands received; motors answer when their move is done.
 * Every command and reply is also written to standard output ("> cmd", "< reply"), the transcript a test reads.
 * SIGUSR1 opens or closes the door; SIGTERM ends the stand-in and removes the link.
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define WHEEL_SLOTS     6
#define WHEEL_STEP_MS   50      /* time the wheel takes for one slot */
#define MOTOR_STEP_US   500     /* time a focus or aperture motor takes for one step */

typedef struct { int position, max; } Motor;

static volatile sig_atomic_t doorOpen, running = 1;
static const char *link_path;
static int wheel;
static Motor focus = { 0, 0x0FA0 }, aperture = { 0, 0x0200 };
static int lights[10];           /* on/off by the two-digit code of the d commands */
static char luminance[3] = "C7";

static void toggle_door(int sig) { (void)sig; doorOpen = !doorOpen; }
static void stop(int sig) { (void)sig; running = 0; }

static void sleep_ms(long ms)
{
    struct timespec ts = { ms / 1000, (ms % 1000) * 1000000L };
    nanosleep(&ts, NULL);
}

static void reply(int fd, const char *frame)
{
    char out[16];
    int n = snprintf(out, sizeof out, "%.6s#\n", frame);
    if (write(fd, out, n) != n)
        perror("boardsim: write");
    printf("< %.6s\n", frame);
    fflush(stdout);
}

static void motor(int fd, char device, Motor *m, int steps, char action)
{
    char frame[8];
    int target = m->position;
    switch (action) {
    case 'c': snprintf(frame, sizeof frame, "%c%04Xc", device, m->position); break;
    case 'd': snprintf(frame, sizeof frame, "%c%04Xd", device, m->max); break;
    case 'a': case 'b':
        target += action == 'a' ? steps : -steps;
        if (target < 0) target = 0;
        if (target > m->max) target = m->max;
        usleep((useconds_t)abs(target - m->position) * MOTOR_STEP_US);
        m->position = target;
        snprintf(frame, sizeof frame, "%c%04X%c", device, m->position, action);
        break;
    case 'z':                      /* move home */
        usleep((useconds_t)m->position * MOTOR_STEP_US);
        m->position = 0;
        snprintf(frame, sizeof frame, "%c0000z", device);
        break;
    case 'e':                      /* the current position becomes home */
        m->position = 0;
        snprintf(frame, sizeof frame, "%c0000e", device);
        break;
    default:
        strcpy(frame, "cerrox");
    }
    reply(fd, frame);
}

static void command(int fd, const char *cmd)
{
    char frame[8];
    char hex[5] = { cmd[1], cmd[2], cmd[3], cmd[4], 0 };
    char *end;
    long value = strtol(hex, &end, 16);
    int numeric = *end == 0;

    if (cmd[0] == 'a' && numeric) {
        switch (cmd[5]) {
        case 'c': snprintf(frame, sizeof frame, "a%04Xc", wheel); break;
        case 'a': sleep_ms(WHEEL_STEP_MS); wheel = (wheel + WHEEL_SLOTS - 1) % WHEEL_SLOTS; snprintf(frame, sizeof frame, "a%04Xa", wheel); break;
        case 'b': sleep_ms(WHEEL_STEP_MS); wheel = (wheel + 1) % WHEEL_SLOTS; snprintf(frame, sizeof frame, "a%04Xb", wheel); break;
        case 'z': sleep_ms(WHEEL_STEP_MS * wheel); wheel = 0; strcpy(frame, "a0006z"); break;
        default: strcpy(frame, "cerrox");
        }
        reply(fd, frame);
    } else if ((cmd[0] == 'b' || cmd[0] == 'c') && numeric) {
        motor(fd, cmd[0], cmd[0] == 'b' ? &focus : &aperture, (int)value, cmd[5]);
    } else if (cmd[0] == 'd' && cmd[1] == '0' && cmd[5] == 'e' && numeric) {
        int code = (cmd[2] - '0') * 10 + (cmd[3] - '0');
        if (code == 1) {            /* door query */
            strcpy(frame, doorOpen ? "d1010e" : "d1011e");
        } else if (code >= 2 && code <= 9 && code != 6 && (cmd[4] == '0' || cmd[4] == '1')) {
            lights[code] = cmd[4] == '0';
            snprintf(frame, sizeof frame, "d1%.3se", cmd + 2);
        } else {
            strcpy(frame, "cerrox");
        }
        reply(fd, frame);
    } else if (cmd[0] == 'g' && cmd[1] == '0' && cmd[2] == '1' && cmd[5] == 'h') {
        luminance[0] = cmd[3];
        luminance[1] = cmd[4];
        snprintf(frame, sizeof frame, "g01%sh", luminance);
        reply(fd, frame);
    } else {
        reply(fd, "cerrox");
    }
}

int main(int argc, char **argv)
{
    if (argc != 2) {
        fprintf(stderr, "usage: boardsim LINK\n");
        return 2;
    }
    link_path = argv[1];

    int master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) || unlockpt(master)) {
        perror("boardsim: pty");
        return 1;
    }
    const char *slave_name = ptsname(master);
    /* Keeping the slave open means the master never sees a hang-up between client connections. */
    int slave = open(slave_name, O_RDWR | O_NOCTTY);
    struct termios tio;
    tcgetattr(slave, &tio);
    cfmakeraw(&tio);
    tcsetattr(slave, TCSANOW, &tio);

    unlink(link_path);
    if (symlink(slave_name, link_path)) {
        perror("boardsim: symlink");
        return 1;
    }

    struct sigaction sa;
    memset(&sa, 0, sizeof sa);
    sa.sa_handler = toggle_door;
    sigaction(SIGUSR1, &sa, NULL);
    sa.sa_handler = stop;
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGINT, &sa, NULL);

    char cmd[7];
    int len = 0;
    while (running) {
        char c;
        ssize_t n = read(master, &c, 1);
        if (n <= 0)
            continue;              /* interrupted by a signal */
        if (c == '#') {
            printf("> %.*s\n", len, cmd);
            if (len == 6)
                command(master, cmd);
            else if (len > 0)
                reply(master, "cerrox");
            len = 0;
        } else if (c != '\r' && c != '\n') {
            if (len == 6)          /* keep the last six characters before '#' */
                memmove(cmd, cmd + 1, --len);
            cmd[len++] = c;
        }
    }
    unlink(link_path);
    close(slave);
    close(master);
    return 0;
}
