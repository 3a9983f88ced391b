/* Stand-in for the Delphi program's DLL: CrossTalkInit and an event handler of the shape of
   Controller's EventHandlerDelegate, each recording what it received, with exports to read
   that back. */
#include <stdint.h>

#define MAX_PARAMS 8

static int init_count, init_temp_id = -1;
static int event_count, event_idx = -1, expected_params;
static uint32_t event_obj_id, event_call_id;
static uint64_t event_params[MAX_PARAMS];

void CrossTalkInit(int temp_object_id)
{
  init_count++;
  init_temp_id = temp_object_id;
}

/* The handler can't know how many parameters an event has; the host says it beforehand, as
   its generated CTFireEvent code knows. */
void ExpectEventParams(int count)
{
  expected_params = count < MAX_PARAMS ? count : MAX_PARAMS;
}

uint32_t EventHandler(uint32_t obj_id, uint64_t *params, uint32_t event_call, int idx)
{
  event_count++;
  event_obj_id = obj_id;
  event_call_id = event_call;
  event_idx = idx;
  for (int i = 0; i < expected_params; i++)
    event_params[i] = params[i];
  return 0;
}

void *EventHandlerAddress(void) { return (void *)EventHandler; }
int InitCount(void) { return init_count; }
int InitTempId(void) { return init_temp_id; }
int EventCount(void) { return event_count; }
uint32_t EventObjId(void) { return event_obj_id; }
uint32_t EventCallId(void) { return event_call_id; }
int EventIdx(void) { return event_idx; }
uint64_t EventParam(int i) { return event_params[i]; }
