/*
 * A stand-in for the native VoIP engine vocallib.dll, which can't be had here. It is no SIP
 * stack and plays no sound: it exports only what FenroRoAdapter's Wrapper calls, keeps the
 * settings, lists the sound devices named in VOCALLIB_DEVICES, and plays calls, messages and
 * registration with another engine (or any UDP socket) as one-line text datagrams, reporting
 * through Wrapper's callbacks. See README.md for the datagrams.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

typedef struct {
	char message_body[256];
	char contact_name[32];
	char user_name[40];
	char display_name[32];
	char endpoint_name[32];
	char remote_address[64];
} message_info;

/* Wrapper's event and status numbers */
enum {
	EV_SPEAKER_ON = 0x2924, EV_SPEAKER_OFF = 0x2925, EV_CALL_START = 0x6333,
	EV_HOOKFLASH = 0x6378, EV_REJECT = 0x637D, EV_GAIN_CHANGE = 0x637E,
	ST_SUB_STATE = 0x4101, ST_INCOMING_CALL = 0x4203, ST_REG_STATUS = 0x4204,
	ST_REMOTE_HOLD = 0x4205, ST_OUTGOING_CALL = 0x4206, ST_RING_ANSWERED = 0x4207,
	ST_DISCONNECT = 0x4208, ST_LOCAL_HOLD = 0x420A, ST_ORIGINATE = 0x420B, ST_ON_HOOK = 0x2925
};

/* Wrapper's parameter indexes */
enum {
	P_CID_NUMBER = 0x00, P_CID_NAME = 0x01, P_REMOTE_ADDRESS = 0x03, P_DIAL_STRING = 0x04,
	P_DISPLAY_NAME = 0x05, P_USER_NAME = 0x06, P_REMOTE_DISCONNECT = 0x07, P_RX_GAIN = 0x1E,
	PARAM_COUNT = 0x20
};

enum call_state { IDLE, CALLING, RINGING_IN, CONNECTED };
enum { ITEM_EVENT, ITEM_SEND };

#define PROVIDER_ENABLE "_voip_provider_1.provider_enable"
#define MAX_CFG 128
#define QUEUE_SIZE 64

static void (*config_override_cb)(void);
static void (*message_receive_cb)(uint16_t, message_info *);
static void (*message_response_cb)(uint16_t, const char *, uint32_t, int);
static void (*report_status_cb)(uint16_t, uint16_t, uint16_t);
static void (*print_cb)(void *, const char *, va_list);

/* Guards everything below; no callback is made while it is held. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static struct { char name[64]; char value[256]; } cfg[MAX_CFG];
static int cfg_count;
static struct { int set; char text[256]; } params[PARAM_COUNT];

static struct item { int kind; uint16_t event; char text[512]; struct sockaddr_in to; } queue[QUEUE_SIZE];
static int queue_head, queue_count;

/* Only the worker changes the call state and the peer; it takes the lock to do so. */
static int sock = -1, running, stopping;
static pthread_t worker;
static struct sockaddr_in local_addr, peer;
static enum call_state state;
static int local_hold, message_count;
static long long call_deadline, register_at, register_deadline;
static uint32_t volume = 50;

static long long now_ms(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

static void engine_log(const char *format, ...)
{
	va_list args;
	if (!print_cb)
		return;
	va_start(args, format);
	print_cb(NULL, format, args);
	va_end(args);
}

static void report(uint16_t status, uint16_t value)
{
	if (report_status_cb)
		report_status_cb(0, status, value);
}

static int is_true(const char *value)
{
	return atoi(value) != 0 || strcasecmp(value, "true") == 0;
}

/* The lock must be held. */
static int cfg_find(const char *name)
{
	int i;
	for (i = 0; i < cfg_count; i++)
		if (strcmp(cfg[i].name, name) == 0)
			return i;
	return -1;
}

/* The lock must be held. */
static int cfg_store(const char *name, const char *value)
{
	int i = cfg_find(name);
	if (i < 0) {
		if (cfg_count == MAX_CFG)
			return -1;
		i = cfg_count++;
		snprintf(cfg[i].name, sizeof cfg[i].name, "%s", name);
	}
	snprintf(cfg[i].value, sizeof cfg[i].value, "%s", value);
	return 0;
}

/* Copies the stored text of a setting; "" where it was never set. */
static void cfg_text(const char *name, char *value, size_t length)
{
	int i;
	pthread_mutex_lock(&lock);
	i = cfg_find(name);
	snprintf(value, length, "%s", i < 0 ? "" : cfg[i].value);
	pthread_mutex_unlock(&lock);
}

static int cfg_int(const char *name, int fallback)
{
	char value[256];
	cfg_text(name, value, sizeof value);
	return *value ? atoi(value) : fallback;
}

static void param_set(int index, const char *text)
{
	pthread_mutex_lock(&lock);
	params[index].set = 1;
	snprintf(params[index].text, sizeof params[index].text, "%s", text);
	pthread_mutex_unlock(&lock);
}

static int param_text(int index, char *text, size_t length)
{
	int ok;
	pthread_mutex_lock(&lock);
	ok = index < PARAM_COUNT && params[index].set;
	snprintf(text, length, "%s", ok ? params[index].text : "");
	pthread_mutex_unlock(&lock);
	return ok ? 0 : -1;
}

static void set_state(enum call_state next)
{
	pthread_mutex_lock(&lock);
	state = next;
	pthread_mutex_unlock(&lock);
}

static int enqueue(int kind, uint16_t event, const char *text, const struct sockaddr_in *to)
{
	struct item *it;
	pthread_mutex_lock(&lock);
	if (queue_count == QUEUE_SIZE) {
		pthread_mutex_unlock(&lock);
		return -1;
	}
	it = &queue[(queue_head + queue_count++) % QUEUE_SIZE];
	it->kind = kind;
	it->event = event;
	snprintf(it->text, sizeof it->text, "%s", text ? text : "");
	if (to)
		it->to = *to;
	pthread_mutex_unlock(&lock);
	return 0;
}

/* host[:port] where host is a dotted IPv4 address; the port defaults to sip_remote_port. */
static int ipv4_address(const char *text, struct sockaddr_in *out)
{
	char host[256], *port;
	snprintf(host, sizeof host, "%s", text);
	port = strchr(host, ':');
	if (port)
		*port++ = '\0';
	memset(out, 0, sizeof *out);
	out->sin_family = AF_INET;
	out->sin_port = htons(port ? atoi(port) : cfg_int("sip_remote_port", 5070));
	return inet_pton(AF_INET, host, &out->sin_addr) == 1 ? 0 : -1;
}

static int provider_on(void)
{
	char enabled[256];
	cfg_text(PROVIDER_ENABLE, enabled, sizeof enabled);
	return is_true(enabled);
}

/* A dial string or URI: [sip:][user@]host[:port]; a host that isn't IPv4 goes to the SIP server. */
static int parse_address(const char *text, struct sockaddr_in *out)
{
	char server[256];
	const char *at;
	if (strncmp(text, "sip:", 4) == 0)
		text += 4;
	if ((at = strchr(text, '@')) != NULL)
		text = at + 1;
	if (ipv4_address(text, out) == 0)
		return 0;
	if (!provider_on())
		return -1;
	cfg_text("_voip_provider_1.provider_name", server, sizeof server);
	return ipv4_address(server, out);
}

/* This engine's user and display name, as it gives them to the other end. */
static void identity(char *user, char *display, size_t length)
{
	if (provider_on()) {
		cfg_text("_voip_provider_1.user_name", user, length);
		cfg_text("_voip_provider_1.display_name", display, length);
	} else {
		param_text(P_USER_NAME, user, length);
		param_text(P_DISPLAY_NAME, display, length);
	}
	if (!*user)
		snprintf(user, length, "unknown");
}

static void send_text(const struct sockaddr_in *to, const char *text)
{
	char ip[INET_ADDRSTRLEN];
	inet_ntop(AF_INET, &to->sin_addr, ip, sizeof ip);
	engine_log("sent to %s:%d: %s", ip, ntohs(to->sin_port), text);
	sendto(sock, text, strlen(text), 0, (const struct sockaddr *)to, sizeof *to);
}

static void handle_event(uint16_t event)
{
	char text[512], user[128], display[128];
	struct sockaddr_in to;

	engine_log("event 0x%04X in state %d", event, (int)state);
	switch (event) {
	case EV_SPEAKER_ON:
		if (state == RINGING_IN) {
			send_text(&peer, "ANSWER");
			set_state(CONNECTED);
			report(ST_RING_ANSWERED, 0);
		} else {
			report(ST_ORIGINATE, 0);
		}
		break;
	case EV_CALL_START:
		if (param_text(P_DIAL_STRING, text, sizeof text) < 0 || parse_address(text, &to) < 0) {
			report(ST_OUTGOING_CALL, 0x9000);
			break;
		}
		identity(user, display, sizeof user);
		snprintf(text, sizeof text, "INVITE %s %s", user, display);
		call_deadline = now_ms() + 1000LL * cfg_int("sip_session_timer", 60);
		pthread_mutex_lock(&lock);
		peer = to;
		state = CALLING;
		local_hold = 0;
		pthread_mutex_unlock(&lock);
		send_text(&peer, text);
		break;
	case EV_SPEAKER_OFF:
		if (state == CALLING) {
			send_text(&peer, "CANCEL");
		} else if (state == CONNECTED) {
			send_text(&peer, "BYE");
			param_set(P_REMOTE_DISCONNECT, "0");
			report(ST_DISCONNECT, 0);
		}
		set_state(IDLE);
		report(ST_ON_HOOK, 0);
		break;
	case EV_REJECT:
		if (state == RINGING_IN) {
			send_text(&peer, "REJECT");
			set_state(IDLE);
			report(ST_SUB_STATE, 0);
		}
		break;
	case EV_HOOKFLASH:
		if (state == CONNECTED) {
			local_hold = !local_hold;
			send_text(&peer, local_hold ? "HOLD" : "UNHOLD");
			report(ST_LOCAL_HOLD, local_hold ? 0 : 0x8000);
		}
		break;
	case EV_GAIN_CHANGE:
		param_text(P_RX_GAIN, text, sizeof text);
		engine_log("speakerphone rx gain %d dB applied", atoi(text));
		break;
	}
}

/* Splits a line at single spaces into at most max fields; the last runs to the line's end. */
static int split(char *line, char **fields, int max)
{
	int count = 1;
	fields[0] = line;
	while (count < max && (line = strchr(line, ' ')) != NULL) {
		*line++ = '\0';
		fields[count++] = line;
	}
	return count;
}

static void handle_datagram(char *text, const struct sockaddr_in *from)
{
	char ip[INET_ADDRSTRLEN], reply[512], *body, *f[5];
	int port = ntohs(from->sin_port), n;
	message_info message;

	inet_ntop(AF_INET, &from->sin_addr, ip, sizeof ip);
	engine_log("received from %s:%d: %s", ip, port, text);
	body = strchr(text, '\n');
	if (body)
		*body++ = '\0';
	/* the display name, last of INVITE's three fields and MESSAGE's five, may hold spaces */
	n = split(text, f, strncmp(text, "INVITE ", 7) == 0 ? 3 : 5);

	if (strcmp(f[0], "INVITE") == 0 && n == 3) {
		if (state != IDLE) {
			send_text(from, "BUSY");
			return;
		}
		param_set(P_CID_NUMBER, f[1]);
		param_set(P_CID_NAME, f[2]);
		param_set(P_REMOTE_ADDRESS, ip);
		pthread_mutex_lock(&lock);
		peer = *from;
		state = RINGING_IN;
		pthread_mutex_unlock(&lock);
		send_text(from, "RINGING");
		report(ST_INCOMING_CALL, 0);
	} else if (strcmp(f[0], "MESSAGE") == 0 && n == 5) {
		memset(&message, 0, sizeof message);
		snprintf(message.message_body, sizeof message.message_body, "%s", body ? body : "");
		snprintf(message.contact_name, sizeof message.contact_name, "%s", f[3]);
		snprintf(message.user_name, sizeof message.user_name, "sip:%s", f[3]);
		snprintf(message.display_name, sizeof message.display_name, "%s@%s:%d", f[4], ip, port);
		snprintf(message.endpoint_name, sizeof message.endpoint_name, "%s@%s:%d", f[3], ip, port);
		snprintf(message.remote_address, sizeof message.remote_address, "%s:%d", ip, port);
		if (message_receive_cb)
			message_receive_cb(0, &message);
		snprintf(reply, sizeof reply, "STATUS %s %s 200", f[1], f[2]);
		send_text(from, reply);
	} else if (strcmp(f[0], "STATUS") == 0 && n == 4) {
		if (message_response_cb)
			message_response_cb(0, f[1], (uint32_t)strtoul(f[2], NULL, 10), atoi(f[3]));
	} else if (strcmp(f[0], "REGISTERED") == 0) {
		if (register_deadline) {
			register_deadline = 0;
			report(ST_REG_STATUS, 0x80C8);
		}
	} else if (state == CALLING) {
		if (strcmp(f[0], "RINGING") == 0) {
			report(ST_OUTGOING_CALL, 0x0800);
		} else if (strcmp(f[0], "ANSWER") == 0) {
			set_state(CONNECTED);
			report(ST_OUTGOING_CALL, 0x2000);
		} else if (strcmp(f[0], "REJECT") == 0 || strcmp(f[0], "BUSY") == 0) {
			set_state(IDLE);
			report(ST_OUTGOING_CALL, f[0][0] == 'R' ? 0x9000 : 0xA000);
		}
	} else if (state == RINGING_IN && strcmp(f[0], "CANCEL") == 0) {
		set_state(IDLE);
		report(ST_SUB_STATE, 0);
	} else if (state == CONNECTED) {
		if (strcmp(f[0], "BYE") == 0) {
			set_state(IDLE);
			param_set(P_REMOTE_DISCONNECT, "1");
			report(ST_DISCONNECT, 0);
			report(ST_SUB_STATE, 0);
		} else if (strcmp(f[0], "HOLD") == 0 || strcmp(f[0], "UNHOLD") == 0) {
			report(ST_REMOTE_HOLD, f[0][0] == 'H' ? 0 : 0x8000);
		}
	}
}

static void handle_timers(void)
{
	char text[512], user[128], auth[128], password[128], server_name[256];
	struct sockaddr_in server;
	long long now = now_ms();
	int register_now;

	if (state == CALLING && now >= call_deadline) {
		send_text(&peer, "CANCEL");
		set_state(IDLE);
		report(ST_OUTGOING_CALL, 0x8000);
	}
	pthread_mutex_lock(&lock);
	register_now = register_at && now >= register_at;
	if (register_now)
		register_at = 0;
	pthread_mutex_unlock(&lock);
	if (register_now) {
		report(ST_REG_STATUS, 0x0001);
		cfg_text("_voip_provider_1.user_name", user, sizeof user);
		cfg_text("_voip_provider_1.auth_user_name", auth, sizeof auth);
		cfg_text("_voip_provider_1.auth_user_password", password, sizeof password);
		snprintf(text, sizeof text, "REGISTER %s %s %s", user, auth, password);
		cfg_text("_voip_provider_1.provider_name", server_name, sizeof server_name);
		if (parse_address(server_name, &server) == 0)
			send_text(&server, text);
		register_deadline = now + 2000;
	}
	if (register_deadline && now >= register_deadline) {
		register_deadline = 0;
		report(ST_REG_STATUS, 0x838F);
	}
}

static void handle_queue(void)
{
	struct item it;
	for (;;) {
		pthread_mutex_lock(&lock);
		if (queue_count == 0) {
			pthread_mutex_unlock(&lock);
			return;
		}
		it = queue[queue_head];
		queue_head = (queue_head + 1) % QUEUE_SIZE;
		queue_count--;
		pthread_mutex_unlock(&lock);
		if (it.kind == ITEM_EVENT)
			handle_event(it.event);
		else
			send_text(&it.to, it.text);
	}
}

static void *work(void *unused)
{
	char text[1024], ip[INET_ADDRSTRLEN];
	struct sockaddr_in from;
	socklen_t length;
	ssize_t n;
	int stop;

	(void)unused;
	inet_ntop(AF_INET, &local_addr.sin_addr, ip, sizeof ip);
	engine_log("listening on %s:%d", ip, ntohs(local_addr.sin_port));
	for (;;) {
		struct pollfd p = { sock, POLLIN, 0 };
		poll(&p, 1, 20);
		for (;;) {
			length = sizeof from;
			n = recvfrom(sock, text, sizeof text - 1, MSG_DONTWAIT, (struct sockaddr *)&from, &length);
			if (n < 0)
				break;
			text[n] = '\0';
			handle_datagram(text, &from);
		}
		pthread_mutex_lock(&lock);
		stop = stopping;
		pthread_mutex_unlock(&lock);
		handle_queue();
		if (stop)
			return NULL;
		handle_timers();
	}
}

int vocal_set_config_override_callback(void (*callback)(void)) { config_override_cb = callback; return 0; }
int vocal_set_message_receive_callback(void (*callback)(uint16_t, message_info *)) { message_receive_cb = callback; return 0; }
int vocal_set_message_response_callback(void (*callback)(uint16_t, const char *, uint32_t, int)) { message_response_cb = callback; return 0; }
int vocal_set_report_status_callback(void (*callback)(uint16_t, uint16_t, uint16_t)) { report_status_cb = callback; return 0; }
int vocal_set_vprint_routine_callback(void (*callback)(void *, const char *, va_list)) { print_cb = callback; return 0; }

int vocal_system_startup(int argc, char **argv)
{
	const char *ip = "0.0.0.0";
	int i;

	if (running)
		return -1;
	for (i = 1; i + 1 < argc; i++)
		if (strcmp(argv[i], "-i") == 0)
			ip = argv[i + 1];
	if (config_override_cb)
		config_override_cb();
	memset(&local_addr, 0, sizeof local_addr);
	local_addr.sin_family = AF_INET;
	local_addr.sin_port = htons(cfg_int("sip_local_port", 5070));
	if (inet_pton(AF_INET, ip, &local_addr.sin_addr) != 1 || (sock = socket(AF_INET, SOCK_DGRAM, 0)) < 0)
		return -1;
	if (bind(sock, (struct sockaddr *)&local_addr, sizeof local_addr) < 0) {
		close(sock);
		sock = -1;
		return -1;
	}
	state = IDLE;
	queue_count = 0;
	stopping = 0;
	register_deadline = 0;
	running = 1;
	if (pthread_create(&worker, NULL, work, NULL) != 0) {
		close(sock);
		sock = -1;
		running = 0;
		return -1;
	}
	return 0;
}

/* Handles what is queued, then stops; a pending registration and the caller's callbacks are let go. */
int vocal_system_shutdown(void)
{
	int was_running = running;
	if (running) {
		pthread_mutex_lock(&lock);
		stopping = 1;
		pthread_mutex_unlock(&lock);
		pthread_join(worker, NULL);
		close(sock);
		sock = -1;
		running = 0;
	}
	register_at = 0;
	config_override_cb = NULL;
	message_receive_cb = NULL;
	message_response_cb = NULL;
	report_status_cb = NULL;
	print_cb = NULL;
	return was_running ? 0 : -1;
}

int vocal_get_channel_count(void) { return 1; }

int vocal_set_cfg_parameter(const char *name, const char *value)
{
	int result;
	if (!name || !value)
		return -1;
	pthread_mutex_lock(&lock);
	result = cfg_store(name, value);
	/* Registration starts a little later, once the caller has set the provider's other keys. */
	if (result == 0 && strcmp(name, PROVIDER_ENABLE) == 0 && is_true(value))
		register_at = now_ms() + 200;
	pthread_mutex_unlock(&lock);
	return result;
}

int vocal_get_cfg_parameter(const char *name, char *value, int length)
{
	int i;
	pthread_mutex_lock(&lock);
	i = cfg_find(name);
	if (i >= 0) {
		const char *text = cfg[i].value;
		size_t n = strlen(name);
		if (n >= 7 && strcmp(name + n - 7, "_enable") == 0)
			text = is_true(text) ? "true" : "false";
		snprintf(value, length, "%s", text);
	}
	pthread_mutex_unlock(&lock);
	return i < 0 ? -1 : 0;
}

int vocal_save_config_file(void)
{
	int i;
	FILE *file = fopen("vocal.cfg", "w");
	if (!file)
		return -1;
	pthread_mutex_lock(&lock);
	for (i = 0; i < cfg_count; i++)
		fprintf(file, "%s=%s\n", cfg[i].name, cfg[i].value);
	pthread_mutex_unlock(&lock);
	return fclose(file) == 0 ? 0 : -1;
}

int vocal_reload_config_file(void)
{
	char line[512], *equals;
	FILE *file = fopen("vocal.cfg", "r");
	if (!file)
		return -1;
	pthread_mutex_lock(&lock);
	while (fgets(line, sizeof line, file)) {
		line[strcspn(line, "\r\n")] = '\0';
		if ((equals = strchr(line, '=')) != NULL) {
			*equals = '\0';
			cfg_store(line, equals + 1);
		}
	}
	pthread_mutex_unlock(&lock);
	fclose(file);
	return 0;
}

/* type 0: one int16 at value; type 1: a NUL-terminated string of length bytes, NUL included. */
int vocal_set_parameter(uint16_t index, void *value, int length, uint16_t channel, uint16_t type)
{
	char text[256];
	(void)channel;
	if (index >= PARAM_COUNT || !value)
		return -1;
	if (type == 0)
		snprintf(text, sizeof text, "%d", *(int16_t *)value);
	else
		snprintf(text, sizeof text, "%.*s", length, (const char *)value);
	param_set(index, text);
	return 0;
}

int vocal_get_parameter(uint16_t index, void *value, int length, uint16_t channel, uint16_t type)
{
	char text[256];
	(void)channel;
	if (param_text(index, text, sizeof text) < 0)
		return -1;
	if (type == 0)
		*(int16_t *)value = (int16_t)atoi(text);
	else
		snprintf((char *)value, length, "%s", text);
	return 0;
}

int vocal_set_event(uint16_t event, uint16_t channel)
{
	(void)channel;
	return running ? enqueue(ITEM_EVENT, event, NULL, NULL) : -1;
}

/* Fills in device index from VOCALLIB_DEVICES ("name:caps;..."); returns how many there are. */
static int find_device(int index, char *name, int name_length, int32_t *caps)
{
	char list[2048], *entry, *next = NULL, *colon;
	const char *devices = getenv("VOCALLIB_DEVICES");
	int count = 0;

	snprintf(list, sizeof list, "%s", devices ? devices : "");
	for (entry = strtok_r(list, ";", &next); entry; entry = strtok_r(NULL, ";", &next), count++) {
		if (count != index)
			continue;
		colon = strrchr(entry, ':');
		if (colon)
			*colon = '\0';
		if (name)
			snprintf(name, name_length, "%s", entry);
		*caps = colon ? atoi(colon + 1) : 0;
	}
	return count;
}

static int open_device(int index, int capability)
{
	int32_t caps = 0;
	return index < find_device(index, NULL, 0, &caps) && (caps & capability) ? 0 : -1;
}

int vocal_snd_enumerate(void) { return find_device(-1, NULL, 0, NULL); }

int vocal_snd_identify(uint16_t index, char *name, int name_length, int32_t *caps)
{
	return index < find_device(index, name, name_length, caps) ? 0 : -1;
}

int vocal_snd_input_open(uint16_t index) { return open_device(index, 1); }
int vocal_snd_output_open(uint16_t index) { return open_device(index, 2); }
int vocal_snd_open(uint16_t input, uint16_t output) { return open_device(input, 1) < 0 ? -1 : open_device(output, 2); }
int vocal_snd_close(void) { return 0; }

int vocal_snd_set_volume(uint32_t value)
{
	if (value > 100)
		return -1;
	volume = value;
	return 0;
}

int vocal_snd_get_volume(uint32_t *value)
{
	*value = volume;
	return 0;
}

/* Returns the cseq on success and 0 on failure. */
uint32_t vocal_voipapi_message_send(const char *uri, const char *message, int in_dialog, uint16_t channel,
	char *call_id, int32_t *cseq)
{
	char text[512], user[128], display[128], ip[INET_ADDRSTRLEN];
	struct sockaddr_in to;
	int ok = 1, n;

	(void)channel;
	if (!running)
		return 0;
	pthread_mutex_lock(&lock);
	if (in_dialog) {
		ok = state == CONNECTED;
		to = peer;
	}
	pthread_mutex_unlock(&lock);
	if (!ok || (!in_dialog && (!uri || parse_address(uri, &to) < 0)))
		return 0;
	identity(user, display, sizeof user);
	pthread_mutex_lock(&lock);
	n = ++message_count;
	pthread_mutex_unlock(&lock);
	inet_ntop(AF_INET, &local_addr.sin_addr, ip, sizeof ip);
	snprintf(call_id, 64, "%d@%s", n, ip);
	*cseq = n;
	snprintf(text, sizeof text, "MESSAGE %s %d %s %s\n%s", call_id, n, user, display, message ? message : "");
	return enqueue(ITEM_SEND, 0, text, &to) < 0 ? 0 : (uint32_t)n;
}

/* Windows' C runtime has it and Debian's libc does not; Wrapper reuses args after it. */
int _vscprintf(const char *format, va_list args)
{
	va_list copy;
	int n;
	va_copy(copy, args);
	n = vsnprintf(NULL, 0, format, copy);
	va_end(copy);
	return n;
}
